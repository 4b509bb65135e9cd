/*
 * Keeps a read-only log of lines from every port, with a hide flag per port. AddMensaje may be
 * called from any thread; it posts the append to the window's thread, where lines of hidden ports
 * are dropped. The Filter button raises OnCOMsAsking, and the handler is expected to answer with
 * CrearFormCOMsFiltro. That opens a small window whose check boxes write straight into v_oculto,
 * so a change affects only lines appended afterwards. Clear empties the text but leaves the filter
 * as it is.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.CompilerServices;

namespace DORRETIX
{
	/// <summary>
	/// Ventana de monitor: las lineas de log de todos los COMs, con filtro por COM.
	/// </summary>
    public class FormMonitor : Form
    {
        private richText_withScrollPos textoMonitor = new richText_withScrollPos();
        /// <summary>
        /// Indexado por numero de COM: verdadero si sus lineas no se muestran
        /// </summary>
        private bool[] v_oculto = new bool[257];

        public FormMonitor()
        {
            this.Text = "Monitor";
            this.ClientSize = new Size(560, 360);
            this.textoMonitor.Name = "textoMonitor";
            this.textoMonitor.ReadOnly = true;
            this.textoMonitor.Dock = DockStyle.Fill;
            this.Controls.Add(this.textoMonitor);

            // Added after the Fill text box, so the panel docks to the bottom first and the text
            // box fills the space that is left.
            FlowLayoutPanel botones = new FlowLayoutPanel();
            botones.Dock = DockStyle.Bottom;
            botones.Height = 32;
            Button botonFiltro = new Button();
            botonFiltro.Name = "botonFiltro";
            botonFiltro.Text = "Filter...";
            botonFiltro.Click += new EventHandler(this.botonFiltro_Click);
            botones.Controls.Add(botonFiltro);
            Button botonLimpiar = new Button();
            botonLimpiar.Name = "botonLimpiar";
            botonLimpiar.Text = "Clear";
            botonLimpiar.Click += new EventHandler(this.botonLimpiar_Click);
            botones.Controls.Add(botonLimpiar);
            this.Controls.Add(botones);
        }

        /// <summary>
        /// Llamado desde los threads de los sockets: pasa la linea al thread de la ventana
        /// </summary>
        public void AddMensaje(ushort iCom, string mensaje)
        {
            // BeginInvoke throws when no window handle exists, so lines arriving before the handle
            // is created are dropped.
            if (this.IsHandleCreated)
                this.BeginInvoke(new MethodInvoker(delegate
                {
                    // The filter is read on the window's thread when the line is shown, not when
                    // it was sent. iCom must lie within 0 to 256, the bounds of v_oculto.
                    if (this.v_oculto[iCom] == false)
                    {
                        // For example, iCom 3 with "ok" appends "COM3: ok".
                        this.textoMonitor.myAppendText("COM" + iCom + ": " + mensaje + "\n");
                        this.textoMonitor.myScrollToCaret();
                    }
                }));
        }

        /// <summary>
        /// Muestra los COMs activos para tildar los que se ven
        /// </summary>
        public void CrearFormCOMsFiltro(string[] coms)
        {
            CheckedListBox listaFiltro = new CheckedListBox();
            listaFiltro.Name = "listaFiltro";
            listaFiltro.Dock = DockStyle.Fill;
            listaFiltro.CheckOnClick = true;
            foreach (string com in coms)
                listaFiltro.Items.Add(com, !this.v_oculto[Convert.ToUInt16(com.Remove(0, 3), 10)]);
            // The handler is attached after the items are added, so their starting check states
            // are not written back into v_oculto.
            listaFiltro.ItemCheck += new ItemCheckEventHandler(this.listaFiltro_ItemCheck);

            Form formFiltro = new Form();
            formFiltro.Text = "Filter";
            formFiltro.ClientSize = new Size(150, 200);
            formFiltro.Controls.Add(listaFiltro);
            // Shown as a non-modal window owned by the monitor, so the log keeps updating while it
            // is open.
            formFiltro.Show(this);
        }

        /// <summary>
        /// ItemCheck fires before the item's state changes, so the new state is read from NewValue
        /// and not from the list.
        /// </summary>
        private void listaFiltro_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            string com = (string)((CheckedListBox)sender).Items[e.Index];
            this.v_oculto[Convert.ToUInt16(com.Remove(0, 3), 10)] = (e.NewValue != CheckState.Checked);
        }

        /// <summary>
        /// Only asks for the active ports; the filter window appears when a handler calls
        /// CrearFormCOMsFiltro.
        /// </summary>
        private void botonFiltro_Click(object sender, EventArgs e)
        {
            if (this.eventoCOMs != null)
                this.eventoCOMs(this, EventArgs.Empty);
        }

        private void botonLimpiar_Click(object sender, EventArgs e)
        {
            this.textoMonitor.myClear();
        }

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
        public event EventHandler OnMonitorClosing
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

        private EventHandler eventoCOMs;
        /// <summary>
        /// Pide los COMs activos para el filtro: se espera CrearFormCOMsFiltro
        /// </summary>
        public event EventHandler OnCOMsAsking
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                eventoCOMs += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                eventoCOMs -= value;
            }
        }
    }
}
