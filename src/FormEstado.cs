/*
 * Shows one ListView row per active port with eleven columns. InicializarMatriz rebuilds the rows
 * empty, and CambiarEstado then fills in the row found by its port name. Closing the window raises
 * OnEstadoClosing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.CompilerServices;

namespace DORRETIX
{
	/// <summary>
	/// Ventana de estado: una fila por COM activo, con las columnas de la fila que arma
	/// cConexion.OnEstadoChanged.
	/// </summary>
    public class FormEstado : Form
    {
        private ListView listaEstado = new ListView();

        public FormEstado()
        {
            this.Text = "State";
            this.ClientSize = new Size(640, 200);
            this.listaEstado.Name = "listaEstado";
            this.listaEstado.View = View.Details;
            this.listaEstado.Dock = DockStyle.Fill;
            // Each column starts 56 pixels wide, and column 9, State, is widened to 100 below.
            foreach (string columna in new string[] { "Port", "Virtual Port", "Sent", "Received",
                                        "DTR", "DSR", "DCD", "RTS", "CTS", "State", "GRD" })
                this.listaEstado.Columns.Add(columna, 56);
            this.listaEstado.Columns[9].Width = 100;
            this.Controls.Add(this.listaEstado);
        }

        /// <summary>
        /// Una fila vacia por COM activo
        /// </summary>
        public void InicializarMatriz(string[] coms)
        {
            this.listaEstado.Items.Clear();
            foreach (string com in coms)
                this.listaEstado.Items.Add(new ListViewItem(new string[] { com, "", "", "", "", "", "", "", "", "", "" }));
        }

        /// <summary>
        /// Actualiza la fila cuyo COM es fila[0]
        /// </summary>
        public void CambiarEstado(string[] fila)
        {
            // Rows are matched on their first column. A name that matches no row changes nothing,
            // and a fila longer than eleven entries makes SubItems throw. The controls are touched
            // directly, so this must run on the form's thread.
            foreach (ListViewItem item in this.listaEstado.Items)
                if (item.Text == fila[0])
                    for (int i = 1; i < fila.Length; i++)
                        item.SubItems[i].Text = fila[i];
        }

        /// <summary>
        /// The base handler runs first, then listeners get EventArgs.Empty.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            if (this.eventoClosing != null)
                this.eventoClosing(this, EventArgs.Empty);
        }

        private EventHandler eventoClosing;
        /// <summary>
        /// La ventana se cerro
        /// </summary>
        public event EventHandler OnEstadoClosing
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                eventoClosing += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                eventoClosing -= value;
            }
        }
    }
}
