/*
 * Runs the tray application: it loads per-port settings and MW settings from binary files beside
 * the executable, copies the MW host and port into all 256 port entries, opens a connection for
 * each enabled port and builds the tray icon and menu. Menu items open at most one configuration,
 * monitor and state form each, and their events return here to edit the settings array, create or
 * delete connections and save the files. Connection events reach the logger and any open form.
 * Array indexes run 0 to 255 while port names run COM1 to COM256, so name parsing subtracts one.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
namespace DORRETIX
{
	public class cPrincipal
	{
        public const ushort CONFIGURACION = 0; //ITEM MENU
        public const ushort MONITOREAR = 1; //ITEM MENU
        public const ushort ESTADO = 2; //ITEM MENU
        public const ushort SALIR = 3; //ITEM MENU

        /// <summary>
        /// Both names are appended to Application.StartupPath, so the files sit in the executable's
        /// folder and the leading backslash supplies the separator.
        /// </summary>
        private const string ARCHIVO_PROPIEDADES = "\\Redirector.cfg";
        private const string ARCHIVO_PROPIEDADES_MW = "\\MW.cfg";

		private NotifyIcon _notifiIcon;

        private FormConfigurar formConfigurar; //FORM configuracion
        private FormMonitor formMonitor; //FORM monitor
        private FormEstado formEstado; //FORM estado

        /// <summary>
        /// A slot stays null until CrearConexion fills it and goes back to null after
        /// EliminarConexion succeeds.
        /// </summary>
        private cConexion[] v_conexion = new cConexion[256]; //Configuracion de conexion COMn de cada COMn
        /// <summary>
        /// After DeserializeNow every slot is non-null, which the later loops rely on when they
        /// read Habilitado without checks.
        /// </summary>
        private cPropiedades[] v_propiedades = new cPropiedades[256]; //Configuracion de conexion COMn de cada COMn
        private cPropiedadesMW propiedadesMW = new cPropiedadesMW();

        private HelpProvider help = new HelpProvider();
        /// <summary>
        /// Last link state reported by any connection, passed to a new FormConfigurar so that it
        /// opens in the matching view.
        /// </summary>
        private bool vsPortConectado = false;

		public cPrincipal()
		{
            //Default values al iniciar el programa
            this.CrearIconTrayIniciando();
            this.DeserializeNow(); //Deserializa "Redirector.cfg", retorna propiedades de todos los COMs en memoria
            this.DeserializeMW();

            //Asigna propiedades MW a todas las conexiones
            foreach (cPropiedades p in this.v_propiedades)
            {
                // The MW host and port overwrite whatever each port entry held in its file, so the
                // MW file decides these two values for every port; this loop needs DeserializeNow
                // first, since it fills all 256 slots.
                p.DirHost = propiedadesMW.DirHost;
                p.Puerto = propiedadesMW.Puerto;
            }
            // Connections start only after the merge, so each is built with the MW host and port;
            // CrearIconTray then swaps the starting icon for the normal one and adds the menu.
            this.LanzarConexionesActivas();
            this.CrearIconTray();
		}

        //Solo permite deserializar los tipos de configuracion propios
        private class PropiedadesBinder : SerializationBinder
        {
            /// <summary>
            /// Matches on the type name only and ignores the assembly name; any other type named in
            /// the stream raises SerializationException, which both Deserialize methods catch.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                if (typeName == typeof(cPropiedades).FullName)
                    return typeof(cPropiedades);
                if (typeName == typeof(cPropiedadesMW).FullName)
                    return typeof(cPropiedadesMW);
                throw new SerializationException("Tipo no permitido: " + typeName);
            }
        }

        /// <summary>
        /// Rewrites Redirector.cfg from scratch, because FileMode.Create truncates it, with the 256
        /// entries back to back in index order, the layout DeserializeNow reads. A
        /// SerializationException stops the writing, and only the entries written before it remain.
        /// </summary>
        public void SerializeNow()
        {
            using(FileStream s = new FileStream(Application.StartupPath + ARCHIVO_PROPIEDADES, FileMode.Create))
            {
                BinaryFormatter binFormatter = new BinaryFormatter();
                try
                {
                    foreach (cPropiedades p in this.v_propiedades)
                        binFormatter.Serialize(s, p);
                }
                catch(SerializationException e)
                {
                    string error = e.Message;
                }
                finally
                {
                    s.Close();
                }
            }
        }

        /// <summary>
        /// Replaces MW.cfg with the single MW settings object; a serialization failure is shown in
        /// a message box.
        /// </summary>
        public void SerializeMW()
        {
            using(FileStream s = new FileStream(Application.StartupPath + ARCHIVO_PROPIEDADES_MW, FileMode.Create))
            {
                BinaryFormatter binFormatter = new BinaryFormatter();
                try
                {
                    binFormatter.Serialize(s, this.propiedadesMW);
                }
                catch(SerializationException e)
                {
                    string error = e.Message;
                    MessageBox.Show(error);
                }
                finally
                {
                    s.Close();
                }
            }
        }

        public void DeserializeNow()
        {
            if (File.Exists(Application.StartupPath + ARCHIVO_PROPIEDADES))
            {
                using (FileStream s = new FileStream(Application.StartupPath + ARCHIVO_PROPIEDADES, FileMode.Open))
                {
                    BinaryFormatter binFormatter = new BinaryFormatter();
                    // With this binder, a stream naming any type other than the two settings
                    // classes fails instead of being loaded.
                    binFormatter.Binder = new PropiedadesBinder();
                    try
                    {
                        // Reads a fixed 256 records. If the file is short or rejected, the loop
                        // stops and the slots it did not reach get defaults below.
                        for (int i=0;i<256;i++)
                            this.v_propiedades[i] = (cPropiedades)binFormatter.Deserialize(s);
                    }
                    catch (SerializationException e)
                    {
                        string error = e.Message;
                    }
                    catch
                    {
                    }
                    finally
                    {
                        s.Close();
                    }
                }
            }
            // Each slot the file did not fill, or every slot with no file, gets defaults for its
            // own port, e.g. i = 4 gives "COM5".
            for (ushort i = 0; i < 256; ++i)
                if (v_propiedades[i] == null)
                    v_propiedades[i] = new cPropiedades(i);
        }

        /// <summary>
        /// A missing file gives a fresh default object. A failed read leaves the object created by
        /// the field initializer in place, because the assignment never runs; only errors other
        /// than SerializationException are shown to the user.
        /// </summary>
        public void DeserializeMW()
        {
            if (File.Exists(Application.StartupPath + ARCHIVO_PROPIEDADES_MW))
            {
                using (FileStream s = new FileStream(Application.StartupPath + ARCHIVO_PROPIEDADES_MW, FileMode.Open))
                {
                    BinaryFormatter binFormatter = new BinaryFormatter();
                    binFormatter.Binder = new PropiedadesBinder();
                    try
                    {
                        this.propiedadesMW = (cPropiedadesMW)binFormatter.Deserialize(s);
                    }
                    catch (SerializationException e)
                    {
                        string error = e.Message;
                    }
                    catch(Exception excep)
                    {
                        MessageBox.Show(excep.Message);
                    }
                    finally
                    {
                        s.Close();
                    }
                }
            }
            else
                this.propiedadesMW = new cPropiedadesMW();
        }

        /// <summary>
        /// Reads Habilitado on every entry without a null check, so it must run after
        /// DeserializeNow.
        /// </summary>
        private void LanzarConexionesActivas()
        {
            for (ushort i = 0; i < 256; i++)
                if(v_propiedades[i].Habilitado)
                    this.CrearConexion(i);
        }

        private void CrearConexion(ushort i_com)
        {
            // Habilitado takes the result of CrearCom, so a port that fails to open is stored as
            // disabled at the next SerializeNow; the handlers are attached either way.
            this.v_conexion[i_com] = new cConexion(v_propiedades[i_com]);
            if (this.v_conexion[i_com].CrearCom())
                    this.v_propiedades[i_com].Habilitado = true;
                else
                    this.v_propiedades[i_com].Habilitado = false;
            this.EscucharEventosConexion(i_com);
        }

        private void EscucharEventosConexion(ushort i_com)
        {
            // Each call adds another handler, so subscribing twice for one connection would
            // deliver every event twice.
            this.v_conexion[i_com].OnEventLogging += new Conex_EventHandler(cConexion_OnEventLogging);
            this.v_conexion[i_com].OnEstadoChanging += new Conex_EventHandler(cConexion_OnEstadoChanging);
            this.v_conexion[i_com].OnConexionChanging += new Conex_EventHandler(cConexion_OnVsPortConnection);
        }

        private void EliminarConexion(ushort i_com)
        {
            // Removal with fresh delegates works because delegate equality compares target and
            // method. If DeleteCOM fails, the connection, its handlers and Habilitado stay as they
            // were.
            if (this.v_conexion[i_com].DeleteCOM())
            {
                this.v_propiedades[i_com].Habilitado = false;
                this.v_conexion[i_com].OnEventLogging -= new Conex_EventHandler(this.cConexion_OnEventLogging);
                this.v_conexion[i_com].OnEstadoChanging -= new Conex_EventHandler(this.cConexion_OnEstadoChanging);
                this.v_conexion[i_com].OnConexionChanging -= new Conex_EventHandler(this.cConexion_OnVsPortConnection);
                this.v_conexion[i_com] = null;
            }
            else
                MessageBox.Show("Virtual Port " + this.v_propiedades[i_com].Com + " is being used, it can't be deleted.", "Warning!");
        }

        public void IconoBloqueado()
        {
            // Creates the icon only if none exists. The locked icon is shown only when its file
            // exists; otherwise only the tooltip changes. The old Icon is disposed before
            // replacement to release its handle.
            if (this._notifiIcon == null)
                    this._notifiIcon = new NotifyIcon();
                this._notifiIcon.Text = "Redirector bloqueado...";
                if(File.Exists(Application.StartupPath + "\\IconoECPRbloqueado.ico"))
                {
                    if (this._notifiIcon.Icon != null)
                        this._notifiIcon.Icon.Dispose();
                    this._notifiIcon.Icon = new Icon(Application.StartupPath + "\\IconoECPRbloqueado.ico");
                    this._notifiIcon.Visible = true;
                }
        }

        private void CargarMenuAlIconTray()
        {
            // Rebuilds the whole menu on each call, which is how callers refresh it after the GRD
            // list or selection changes.
            ContextMenu cMenu = new ContextMenu();
            MenuItem item;
            cLogin login = new cLogin();
            // The GRD submenu appears only when cantGRDs is positive; selectedIndex must lie
            // between 0 and cantGRDs-1, or the access to items throws.
            if(login.cantGRDs > 0)
            {
                MenuItem[] items = new MenuItem[login.cantGRDs];
                for(int i=0;i<login.cantGRDs;i++)
                    items[i] = new MenuItem(login.getGRD(i).ToString() + " - " + login.getDescripcion(i),
                                                            new EventHandler(this.OnGRDSelected_Changed));
                items[login.selectedIndex].Checked = true;
                item = new MenuItem("Select GRD...", items);
                // Inserted at position 0 so the GRD submenu heads the menu.
                cMenu.MenuItems.Add(0, item);
            }
            cMenu.MenuItems.Add(new MenuItem("Update GRDs' list...", new EventHandler(this.OnActualizarGRDs_Click)));
            cMenu.MenuItems.Add(new MenuItem("-"));
            item = new MenuItem("Configuration...", new EventHandler(this.OnConfiguracion_Click));
            // DefaultItem draws this entry in bold; double-clicking the icon runs the same action.
            item.DefaultItem = true;
            cMenu.MenuItems.Add(item);
            item = new MenuItem("Monitor...", new EventHandler(this.OnMonitor_Click));
            cMenu.MenuItems.Add(item);
            item = new MenuItem("State...", new EventHandler(this.OnEstado_Click));
            cMenu.MenuItems.Add(item);
            cMenu.MenuItems.Add(new MenuItem("-"));
            cMenu.MenuItems.Add(new MenuItem("Exit", new EventHandler(this.OnSalir_Click)));
            this._notifiIcon.ContextMenu = cMenu; // assign the context menu to the NotifyIcon
        }

        private void CrearIconTrayIniciando()
        {
            // Runs first in the constructor so that a tray icon is visible while settings load and
            // connections start; without the icon file the NotifyIcon exists but stays hidden.
            this._notifiIcon = new NotifyIcon();
            this._notifiIcon.Text = "Starting...";
            if(File.Exists(Application.StartupPath + "\\RedirectorIniciando.ico"))
            {
                this._notifiIcon.Icon = new Icon(Application.StartupPath + "\\RedirectorIniciando.ico");
                this._notifiIcon.Visible = true;
            }
        }


        private void CrearIconTray()
        {
            // Needs the NotifyIcon created by CrearIconTrayIniciando. The DoubleClick handler is
            // added here once, while the menu is rebuilt later as needed.
            this._notifiIcon.Text = "MW Redirector";
            this._notifiIcon.DoubleClick += new EventHandler(this.notifiIcon_DoubleClick);
            this.CargarMenuAlIconTray();
            this.ActualizarIcono();
        }

        private void ActualizarIcono()
        {
            this._notifiIcon.Text = "MW Redirector";
            // Visible is set only in CrearIconTrayIniciando and IconoBloqueado, so swapping the
            // image here does not by itself show the icon.
            if (File.Exists(Application.StartupPath + "\\Redirector.ico"))
            {
                if (this._notifiIcon.Icon != null)
                    this._notifiIcon.Icon.Dispose();
                this._notifiIcon.Icon = new Icon(Application.StartupPath + "\\Redirector.ico");
            }
        }

        private string[] COMsActivos()
        {
            // Collects the Com names of enabled ports in index order into a scratch array, then
            // copies the first i into an array of exact length. For example, with indexes 0 and 4
            // enabled and default names, the result is {"COM1", "COM5"}.
            string[] lista = new string[256];
            ushort cont, i = 0;
            for(cont = 0; cont<256; ++cont)
                if(this.v_propiedades[cont].Habilitado)
                    lista[i++] = this.v_propiedades[cont].Com;
            string[] lista_final = new string[i];
            for(ushort cont2 = 0; cont2<i; ++cont2)
                lista_final[cont2] = lista[cont2];
            return lista_final;
        }

        private void notifiIcon_DoubleClick(object sender, EventArgs e)
        {
            this.OnConfiguracion_Click(this, e);
        }


        ///<summary>
        ///MANEJO DE MENSAJES (de dialogos o de MW)
        ///</summary>

        //ITEM MENU - Configuracion
        private void OnConfiguracion_Click(object sender, EventArgs e)
        {
            // Allows one configuration form at a time: formConfigurar_OnClosing resets the field
            // to null, and a later click can then open a new form.
            if (this.formConfigurar == null)
            {
                this.formConfigurar = new FormConfigurar(this.vsPortConectado);
                this.formConfigurar.OnConfigurarClosing += new Conf_EventHandler(this.formConfigurar_OnClosing);
                this.formConfigurar.OnClosingCOMs += new COMs_EventHandler(this.formConfigurar_OnClosingCOMs);
                this.formConfigurar.OnComChanging += new Conf_EventHandler(this.formConfigurar_OnComChanging);
                this.formConfigurar.OnMWChanging += new Conf_EventHandler(this.formConfigurar_OnMWChanging);
                this.formConfigurar.OnPropChanging += new Conf_EventHandler(this.formConfigurar_OnPropChanging);
                string[] comsActivos = this.COMsActivos();
                this.formConfigurar.SetListaComs(comsActivos);
                this.formConfigurar.SetPropiedadesMW(this.propiedadesMW);
                this.formConfigurar.Show();
            }
        }

        //ITEM MENU - Monitor
        private void OnMonitor_Click(object sender, EventArgs e)
        {
            // Same single-instance rule; formMonitor_OnClosing clears the field.
            if (this.formMonitor == null)
            {
                this.formMonitor = new FormMonitor();
                this.formMonitor.OnMonitorClosing += new EventHandler(this.formMonitor_OnClosing);
                this.formMonitor.OnCOMsAsking += new EventHandler(this.formMonitor_OnCOMsAsking);
                this.formMonitor.Show();
            }
        }

        //ITEM MENU - Estado
        private void OnEstado_Click(object sender, EventArgs e)
        {
            if (this.formEstado == null)
            {
                this.formEstado = new FormEstado();
                this.formEstado.OnEstadoClosing += new EventHandler(this.formEstado_OnClosing);
                string[] comsActivos = this.COMsActivos();
                foreach (string s in comsActivos)
                {
                    // Drops the first three characters and subtracts one, so "COM5" gives index 4.
                    // This expects names of the form COMn whose slot holds a live connection.
                    int comIndex = Convert.ToUInt16(s.Remove(0,3), 10) - 1;
                    // Status events are switched on only while the state form exists and switched
                    // off in formEstado_OnClosing, because cConexion_OnEstadoChanging writes to
                    // formEstado without a null check.
                    v_conexion[comIndex].ActivarEventosEstados(true);
                }
                this.formEstado.InicializarMatriz(comsActivos);
                this.formEstado.Show();
            }
        }

        //ITEM MENU - Ayuda
        private void OnAyuda_Click(object sender, EventArgs e)
        {
        }

        //ITEM MENU - Salir
        private void OnSalir_Click(object sender, EventArgs e)
        {
            if (this._notifiIcon.Icon != null)
            {
                // The icon is hidden and disposed before exit so that it does not stay in the
                // tray; the check skips this when no icon was ever loaded.
                this._notifiIcon.Visible = false;
                this._notifiIcon.Icon.Dispose();
            }
            Application.Exit();
        }

        private void OnGRDSelected_Changed(Object sender, EventArgs e)
        {
            cLogin login = new cLogin();

            // The clicked item's Index is its position in the GRD submenu, which matches the order
            // the items were built in. The menu is then rebuilt so the check mark moves.
            MenuItem selectedItem = (MenuItem)sender;
            login.selectedIndex = selectedItem.Index;

            this.CargarMenuAlIconTray();
        }

        private void OnActualizarGRDs_Click(Object sender, EventArgs e)
        {
            // Builds a cLogin from the MW settings and reacts to its result code. Every listed
            // outcome except a connection error saves the login and rebuilds the menu, so the GRD
            // list follows the latest reply; an unlisted code does nothing.
            cLogin login = new cLogin(propiedadesMW);
            switch (login.result)
            {
                case cLogin.RESULT_CONNECTION_ERR:
                    MessageBox.Show("MW Connection Failed", "MW Connection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    break;
                case cLogin.RESULT_PASS_INVAL:
                    MessageBox.Show("Invalid Password", "MW Connection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    login.save();
                    this.CargarMenuAlIconTray();
                    break;
                case cLogin.RESULT_USER_INVAL:
                    MessageBox.Show("Invalid User", "MW Connection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    login.save();
                    this.CargarMenuAlIconTray();
                    break;
                case cLogin.RESULT_OK:
                    MessageBox.Show("MW Connection successful", "MW Connection", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    login.save();
                    this.CargarMenuAlIconTray();
                    break;
                case cLogin.RESULT_NO_GRDs:
                    MessageBox.Show("This user has no access to any GRD", "MW Connection", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    login.save();
                    this.CargarMenuAlIconTray();
                    break;
            }
        }

        ///<summary>
        ///MANEJO DE FORM CONFIGURAR
        ///</summary>
        //THIS (FormConfigurar) - OnClosing: serializa las propiedades y libera el form
        private void formConfigurar_OnClosing(object sender, cConfEventArgs e)
        {
            // Per-port edits are saved only here; formConfigurar_OnPropChanging changes memory
            // alone. Clearing the field lets the next click open a new form.
            this.SerializeNow(); //serializamos propiedades de todos los puertos
            this.CargarMenuAlIconTray();
            this.ActualizarIcono();
            this.formConfigurar = null;
        }

        //THIS (FormConfigurar) - OnLicenseChanging: Cambio en la licencia del programa
        private void formconfigurar_OnLicenseChanging(object sender, cConfEventArgs e)
        {
            this.ActualizarIcono();
        }

        //THIS (FormConfigurar) - OnComChanging: Cuando se selecciona otro COMn en el form Configurar
        private void formConfigurar_OnComChanging(object sender, cConfEventArgs e)
        {
            string s_com = e.Propiedades.Com;
            // Removes "COM" and parses the rest as decimal, so "COM12" gives 12 and the array
            // index is 11.
            ushort i_com = Convert.ToUInt16(s_com.Replace("COM","") , 10);
            this.formConfigurar.SetPropiedad(this.v_propiedades[i_com-1]);
        }

        //THIS (FormConfigurar) - OnMWChanging: Cambia la configuracion del MW
        private void formConfigurar_OnMWChanging(object sender, cConfEventArgs e)
        {
            // A carrier object holding only host and port, so that change codes 1 and 2 copy these
            // two values into every port entry.
            cPropiedades prop = new cPropiedades();
            prop.DirHost = e.PropiedadesMW.DirHost;
            prop.Puerto = e.PropiedadesMW.Puerto;

            foreach (cPropiedades p in this.v_propiedades)
            {
                p.CambiarPropiedad(1, prop);
                p.CambiarPropiedad(2, prop);
            }

            // Keeps the form's object by reference and then writes it to MW.cfg.
            this.propiedadesMW = e.PropiedadesMW;
            this.SerializeMW();
            this.CargarMenuAlIconTray();
            this.ActualizarIcono();
        }

        //THIS (FormConfigurar) - OnPropChanging: cambian las propiedades de 1 COM
        private void formConfigurar_OnPropChanging(object sender, cConfEventArgs e)
        {
            string s_com = e.Propiedades.Com;
            ushort i_com = Convert.ToUInt16(s_com.Replace("COM","") , 10);
            // Copies only the field chosen by e.Cambio into the matching entry; nothing reaches
            // disk until the form closes.
            this.v_propiedades[i_com-1].CambiarPropiedad(e.Cambio, e.Propiedades);
        }

        //THIS (FormConfigurar) - OnClosingCOMs: crea o elimina las conexiones segun los COMs activados
        private void formConfigurar_OnClosingCOMs(object sender, cComsEventArgs e)
        {
            // Compares the requested state with the current one for each index: newly checked
            // ports get a connection, and unchecked enabled ports are deleted. A deletion refused
            // by DeleteCOM leaves the port enabled, so the list sent back still shows it.
            for (ushort i = 0; i < 256; i++)
            {
                if (e.ComState(i) && !this.v_propiedades[i].Habilitado)
                        this.CrearConexion(i);

                if (!e.ComState(i) && this.v_propiedades[i].Habilitado)
                        this.EliminarConexion(i);
            }
            string[] comsActivos =  this.COMsActivos();
            this.formConfigurar.SetListaComs(comsActivos);
        }

        ///<summary>
        ///MANEJO DE CONEXION
        ///</summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void cConexion_OnEventLogging(cConexion sender, cConexEventArgs e)
        {
            // Synchronized locks this instance for the whole call, so log lines from several
            // connections are added and trimmed one at a time.
            cLogger.Add(sender.Com + ": " + e.Mensaje, 0);
            cLogger.RevisarLongitud();
            if (this.formMonitor != null)
                this.formMonitor.AddMensaje(sender.iCom, e.Mensaje);
        }

        //Un COM esta cambiando de estado
        private void cConexion_OnEstadoChanging(cConexion sender, cConexEventArgs e)
        {
            // Relies on status events being on only while formEstado exists, as OnEstado_Click and
            // formEstado_OnClosing arrange.
            this.formEstado.CambiarEstado(e.State);
        }

        //Conexion del VSPort a la estacion
        private void cConexion_OnVsPortConnection(cConexion sender, cConexEventArgs e)
        {
            // The flag is kept even when no form is open, so the next FormConfigurar starts in the
            // right view.
            this.vsPortConectado = e.Conectado;
            if(this.formConfigurar != null)
                this.formConfigurar.CambiarVista(e.Conectado);
        }


        //THIS (FORMMONITOR) - OnClosing: cierra FormMonitor
        private void formMonitor_OnClosing(object sender, System.EventArgs e)
        {
            this.formMonitor = null;
        }

        //THIS (FORMMONITOR) - OnCOMsAsking: FormMonitor le pide los COMs activos
        private void formMonitor_OnCOMsAsking(object sender, System.EventArgs e)
        {
            // The form asks for the list itself, so it gets the ports enabled at the moment it
            // asks.
            string[] comsActivos =  this.COMsActivos();
            if (this.formMonitor != null)
                this.formMonitor.CrearFormCOMsFiltro(comsActivos);
        }

        private void formEstado_OnClosing(object sender, System.EventArgs e)
        {
            string[] comsActivos = this.COMsActivos();
            foreach (string s in comsActivos)
            {
                int comIndex = Convert.ToUInt16(s.Remove(0, 3), 10) - 1;
                // Events are switched off before the field is cleared, so that no connection calls
                // CambiarEstado on a null formEstado.
                v_conexion[comIndex].ActivarEventosEstados(false);
            }
            this.formEstado = null;
        }
	}
}
