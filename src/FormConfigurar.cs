/*
 * Builds a configuration dialog in code and turns every user edit into an event, holding no
 * settings of its own. The caller fills it through SetListaComs, SetPropiedad and
 * SetPropiedadesMW. Choosing a port in comboCom raises OnComChanging, and the caller is expected
 * to answer with SetPropiedad. SetPropiedad raises the cargando flag, so the field changes it
 * causes do not come back as OnPropChanging. Each edit of a port field raises OnPropChanging with
 * a snapshot of all the fields. Apply raises OnClosingCOMs with the checked ports, Save raises
 * OnMWChanging and closing the window raises OnConfigurarClosing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.CompilerServices;

namespace DORRETIX
{
	/// <summary>
	/// Ventana de configuracion: COMs activos, propiedades de un COM y datos del MW. Cada cambio se
	/// avisa por evento a cPrincipal, que guarda todo al cerrarse la ventana.
	/// </summary>
    public class FormConfigurar : Form
    {
        /// <summary>
        /// Its text is set only through CambiarVista.
        /// </summary>
        private Label labelVsPort = new Label();
        /// <summary>
        /// Item i is the name built by new cPropiedades(i), so an item's index is its port number;
        /// botonAplicar_Click and SetListaComs rely on this order.
        /// </summary>
        private CheckedListBox listaComs = new CheckedListBox();
        private Button botonAplicar = new Button();
        private GroupBox groupPuerto = new GroupBox();
        private ComboBox comboCom = new ComboBox();
        private CheckBox checkRecuperar = new CheckBox();
        private ComboBox comboDCD = new ComboBox();
        private ComboBox comboDSR = new ComboBox();
        private CheckBox checkDatos = new CheckBox();
        private CheckBox checkStrictBaud = new CheckBox();
        private TextBox textHost = new TextBox();
        private NumericUpDown numPuerto = new NumericUpDown();
        private TextBox textUsuario = new TextBox();
        private TextBox textContrasena = new TextBox();
        private Button botonGuardarMW = new Button();

        /// <summary>
        /// Verdadero mientras SetPropiedad llena los campos, que entonces no avisan cambios
        /// </summary>
        private bool cargando = false;

        /// <summary>
        /// Lays out every control at fixed pixel positions through Agregar; vsPortConectado only
        /// sets the first text of labelVsPort.
        /// </summary>
        public FormConfigurar(bool vsPortConectado)
        {
            this.Text = "Configuration";
            this.ClientSize = new Size(470, 330);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;

            this.Agregar(this, this.labelVsPort, 10, 8, 450);
            // Agregar returns the control it added, so Text or Height can be set on the same line.
            this.Agregar(this, new Label(), 10, 32, 110).Text = "Ports:";
            this.listaComs.Name = "listaComs";
            this.listaComs.CheckOnClick = true;
            // Exactly 256 entries, indices 0 to 255; SetListaComs walks the same 256 indices and
            // would throw if the count changed.
            for (ushort i = 0; i < 256; i++)
                this.listaComs.Items.Add(new cPropiedades(i).Com);
            this.Agregar(this, this.listaComs, 10, 52, 110).Height = 230;
            this.botonAplicar.Name = "botonAplicar";
            this.botonAplicar.Text = "Apply";
            this.botonAplicar.Click += new EventHandler(this.botonAplicar_Click);
            this.Agregar(this, this.botonAplicar, 10, 292, 110);

            this.groupPuerto.Text = "Port settings";
            this.Agregar(this, this.groupPuerto, 130, 32, 330).Height = 150;
            this.Agregar(this.groupPuerto, new Label(), 10, 22, 60).Text = "Port:";
            this.comboCom.Name = "comboCom";
            this.comboCom.DropDownStyle = ComboBoxStyle.DropDownList;
            this.comboCom.SelectedIndexChanged += new EventHandler(this.comboCom_SelectedIndexChanged);
            this.Agregar(this.groupPuerto, this.comboCom, 70, 20, 90);
            // The numbers 3 to 7 become each control's Tag and come back as Cambio in
            // OnPropChanging, so every field must keep a distinct code.
            this.AgregarPropiedad(this.checkRecuperar, "checkRecuperar", "Retry connection", 3, 10, 50);
            this.AgregarPropiedad(this.comboDCD, "comboDCD", "DCD:", 4, 215, 50);
            this.AgregarPropiedad(this.comboDSR, "comboDSR", "DSR:", 5, 215, 80);
            this.AgregarPropiedad(this.checkDatos, "checkDatos", "Keep data while disconnected", 6, 10, 80);
            this.AgregarPropiedad(this.checkStrictBaud, "checkStrictBaud", "Strict baud rate", 7, 10, 110);

            GroupBox groupMW = new GroupBox();
            groupMW.Text = "Server";
            this.Agregar(this, groupMW, 130, 190, 330).Height = 130;
            this.Agregar(groupMW, new Label(), 10, 22, 60).Text = "Host:";
            this.textHost.Name = "textHost";
            this.Agregar(groupMW, this.textHost, 70, 20, 120);
            this.Agregar(groupMW, new Label(), 200, 22, 40).Text = "Port:";
            this.numPuerto.Name = "numPuerto";
            // NumericUpDown defaults to a Maximum of 100, so without this SetPropiedadesMW would
            // throw for a port such as 8080. It also keeps the later cast to ushort in range.
            this.numPuerto.Maximum = ushort.MaxValue;
            this.Agregar(groupMW, this.numPuerto, 240, 20, 80);
            this.Agregar(groupMW, new Label(), 10, 52, 60).Text = "User:";
            this.textUsuario.Name = "textUsuario";
            this.Agregar(groupMW, this.textUsuario, 70, 50, 120);
            this.Agregar(groupMW, new Label(), 10, 82, 60).Text = "Password:";
            this.textContrasena.Name = "textContrasena";
            this.textContrasena.PasswordChar = '*';
            this.Agregar(groupMW, this.textContrasena, 70, 80, 120);
            this.botonGuardarMW.Name = "botonGuardarMW";
            this.botonGuardarMW.Text = "Save";
            this.botonGuardarMW.Click += new EventHandler(this.botonGuardarMW_Click);
            this.Agregar(groupMW, this.botonGuardarMW, 240, 80, 80);

            this.CambiarVista(vsPortConectado);
        }

        /// <summary>
        /// Places c at (x, y) inside padre's client area with the given width, adds it to padre and
        /// returns it for chaining.
        /// </summary>
        private Control Agregar(Control padre, Control c, int x, int y, int ancho)
        {
            c.Location = new Point(x, y);
            c.Width = ancho;
            padre.Controls.Add(c);
            return c;
        }

        /// <summary>
        /// Agrega un campo de propiedad de COM; su Tag es el codigo de cPropiedades.CambiarPropiedad
        /// </summary>
        private void AgregarPropiedad(Control c, string nombre, string texto, short cambio, int x, int y)
        {
            c.Name = nombre;
            // The Tag is boxed as short, and Propiedad_Changed unboxes it with (short); a Tag of
            // any other numeric type would throw InvalidCastException there.
            c.Tag = cambio;
            // Any control that is not a CheckBox is cast to ComboBox below, so only these two
            // kinds may be passed in.
            if (c is CheckBox)
            {
                c.Text = texto;
                ((CheckBox)c).CheckedChanged += new EventHandler(this.Propiedad_Changed);
                this.Agregar(this.groupPuerto, c, x, y, 200);
            }
            else
            {
                // The label takes the first 40 pixels of the row, and the combo is placed right
                // after it at x + 40.
                this.Agregar(this.groupPuerto, new Label(), x, y + 2, 40).Text = texto;
                ComboBox combo = (ComboBox)c;
                combo.DropDownStyle = ComboBoxStyle.DropDownList;
                // el indice es el valor de CONTROL_FLUJO
                combo.Items.AddRange(new object[] { "On", "Off", "Status" });
                combo.SelectedIndexChanged += new EventHandler(this.Propiedad_Changed);
                this.Agregar(this.groupPuerto, c, x + 40, y, 70);
            }
        }

        /// <summary>
        /// Muestra si hay un puerto virtual conectado
        /// </summary>
        public void CambiarVista(bool conectado)
        {
            this.labelVsPort.Text = conectado ? "Virtual port: connected" : "Virtual port: not connected";
        }

        /// <summary>
        /// Tilda los COMs activos y los ofrece para editar sus propiedades
        /// </summary>
        public void SetListaComs(string[] coms)
        {
            // Checks each of the 256 items whose name appears in coms. Names in coms that match no
            // item leave the list unchanged but still appear in comboCom.
            for (int i = 0; i < 256; i++)
                this.listaComs.SetItemChecked(i, Array.IndexOf(coms, this.listaComs.Items[i]) >= 0);
            this.comboCom.Items.Clear();
            this.comboCom.Items.AddRange(coms);
            // With no active ports the whole port group is disabled and nothing is selected, so no
            // OnComChanging is raised.
            this.groupPuerto.Enabled = coms.Length > 0;
            // Setting index 0 raises comboCom_SelectedIndexChanged, so filling the list with at
            // least one port already asks the caller for that port's properties.
            if (coms.Length > 0)
                this.comboCom.SelectedIndex = 0;
        }

        /// <summary>
        /// DCD and DSR must be 0, 1 or 2, the indices of the three combo items, or -1 to clear the
        /// selection. Any other value makes SelectedIndex throw.
        /// </summary>
        public void SetPropiedad(cPropiedades p)
        {
            // Every assignment below fires CheckedChanged or SelectedIndexChanged; the flag stops
            // Propiedad_Changed from echoing these loads back as user edits.
            this.cargando = true;
            this.checkRecuperar.Checked = p.Recuperar;
            this.comboDCD.SelectedIndex = p.DCD;
            this.comboDSR.SelectedIndex = p.DSR;
            this.checkDatos.Checked = p.Datos;
            this.checkStrictBaud.Checked = p.StrictBaudRate;
            this.cargando = false;
        }

        /// <summary>
        /// No flag is needed here, because the server fields raise no events; their values leave
        /// only through botonGuardarMW_Click. p.Puerto must lie within 0 to 65535 for
        /// numPuerto.Value.
        /// </summary>
        public void SetPropiedadesMW(cPropiedadesMW p)
        {
            this.textHost.Text = p.DirHost;
            this.numPuerto.Value = p.Puerto;
            this.textUsuario.Text = p.Usuario;
            this.textContrasena.Text = p.Contrasena;
        }

        /// <summary>
        /// CheckedIndices are port numbers because of how the list was filled. For example,
        /// checking items 1 and 5 activates ports 1 and 5 only.
        /// </summary>
        private void botonAplicar_Click(object sender, EventArgs e)
        {
            cComsEventArgs args = new cComsEventArgs();
            foreach (int i in this.listaComs.CheckedIndices)
                args.ActivateCOM((ushort)i);
            if (this.eventoCOMs != null)
                this.eventoCOMs(this, args);
        }

        /// <summary>
        /// Sends a new cPropiedades that carries only the selected port name; its other fields keep
        /// whatever the cPropiedades constructor sets.
        /// </summary>
        private void comboCom_SelectedIndexChanged(object sender, EventArgs e)
        {
            cConfEventArgs args = new cConfEventArgs();
            args.Propiedades = new cPropiedades();
            args.Propiedades.Com = (string)this.comboCom.SelectedItem;
            if (this.eventoCom != null)
                this.eventoCom(this, args);
        }

        /// <summary>
        /// Sends a snapshot of all five fields, not only the edited one, plus Cambio taken from the
        /// sender's Tag. For example, ticking checkDatos sends Cambio 6 and the current values of
        /// the other four fields.
        /// </summary>
        private void Propiedad_Changed(object sender, EventArgs e)
        {
            if (this.cargando)
                return;
            cConfEventArgs args = new cConfEventArgs();
            args.Propiedades = new cPropiedades();
            args.Propiedades.Com = (string)this.comboCom.SelectedItem;
            args.Propiedades.Recuperar = this.checkRecuperar.Checked;
            // The combo index is sent as the value, in the same 0 to 2 range that SetPropiedad
            // accepts.
            args.Propiedades.DCD = (short)this.comboDCD.SelectedIndex;
            args.Propiedades.DSR = (short)this.comboDSR.SelectedIndex;
            args.Propiedades.Datos = this.checkDatos.Checked;
            args.Propiedades.StrictBaudRate = this.checkStrictBaud.Checked;
            args.Cambio = (short)((Control)sender).Tag;
            if (this.eventoProp != null)
                this.eventoProp(this, args);
        }

        private void botonGuardarMW_Click(object sender, EventArgs e)
        {
            cConfEventArgs args = new cConfEventArgs();
            // numPuerto.Value is a decimal limited to 0 to 65535 by Maximum, and it has no decimal
            // places by default, so the cast keeps the port exactly.
            args.PropiedadesMW = new cPropiedadesMW(this.textHost.Text, (ushort)this.numPuerto.Value,
                                                    this.textUsuario.Text, this.textContrasena.Text);
            if (this.eventoMW != null)
                this.eventoMW(this, args);
        }

        /// <summary>
        /// The base handler runs first, then listeners get an empty cConfEventArgs, because closing
        /// carries no data.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            if (this.eventoClosing != null)
                this.eventoClosing(this, new cConfEventArgs());
        }

        #region Eventos

        /// <summary>
        /// Like every event below, the add and remove accessors are marked Synchronized, which
        /// locks the form instance while a handler is added or removed.
        /// </summary>
        private Conf_EventHandler eventoClosing;
        /// <summary>
        /// La ventana se cerro
        /// </summary>
        public event Conf_EventHandler OnConfigurarClosing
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

        /// <summary>
        /// Raised only from botonAplicar_Click, with one activated entry per checked port.
        /// </summary>
        private COMs_EventHandler eventoCOMs;
        /// <summary>
        /// Se aplico la lista de COMs: los tildados se activan, los demas se eliminan
        /// </summary>
        public event COMs_EventHandler OnClosingCOMs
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

        /// <summary>
        /// Raised each time comboCom's selection changes, including the change that SetListaComs
        /// makes.
        /// </summary>
        private Conf_EventHandler eventoCom;
        /// <summary>
        /// Se eligio otro COM para editar: se espera SetPropiedad
        /// </summary>
        public event Conf_EventHandler OnComChanging
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                eventoCom += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                eventoCom -= value;
            }
        }

        /// <summary>
        /// Raised only for user edits, because changes made while cargando is set return early.
        /// </summary>
        private Conf_EventHandler eventoProp;
        /// <summary>
        /// Cambio una propiedad del COM elegido; Cambio dice cual
        /// </summary>
        public event Conf_EventHandler OnPropChanging
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                eventoProp += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                eventoProp -= value;
            }
        }

        /// <summary>
        /// Raised only by the Save button, with the four server fields.
        /// </summary>
        private Conf_EventHandler eventoMW;
        /// <summary>
        /// Se guardaron los datos del MW
        /// </summary>
        public event Conf_EventHandler OnMWChanging
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                eventoMW += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                eventoMW -= value;
            }
        }

        #endregion
    }
}
