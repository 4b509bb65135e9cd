/*
 * Exercises the redirector end to end through the cPrueba helpers. Each test writes fresh config
 * files and starts a cPrincipal with chosen COM numbers enabled. It then acts as a user through
 * the tray menu and forms, and as a program using a port by opening TCP connections on 45000 plus
 * the COM number. Tests that need the MW start a cServidorMW on MW_PUERTO and stop it in finally,
 * and tests that start a cPrincipal end with Terminar so their virtual ports and windows do not
 * reach the next test. Waits go through Esperar, which pumps window messages so the forms and
 * WinForms timers on this thread keep running.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Windows.Forms;
using DORRETIX;
using MWServidor;
using Xunit;
using static DORRETIX.Tests.cPrueba;

namespace DORRETIX.Tests
{
    public class PruebasRedirector
    {
        /// <summary>
        /// Shared MW settings: local host, the port where ServidorMW listens, and the user and
        /// password that appear in the expected login string "operador,clave,202\r".
        /// </summary>
        private static readonly cPropiedadesMW MW = new cPropiedadesMW("127.0.0.1", MW_PUERTO, "operador", "clave");

        [Fact]
        public void Inicio_CreaLosPuertosHabilitadosYElMenu()
        {
            // Enables only COM5, which is array index 4, and writes no MW.cfg because the MW
            // settings are null.
            cPrincipal p = Iniciar(null, 5);
            try
            {
                using (TcpClient programa = Abrir(5))
                    Assert.True(programa.Connected);
                // The "-" entries are menu separators, which MenuItem also reports through Text.
                Assert.Equal(new string[] { "Update GRDs' list...", "-", "Configuration...", "Monitor...", "State...", "-", "Exit" },
                    Campo<NotifyIcon>(p, "_notifiIcon").ContextMenu.MenuItems.Cast<MenuItem>().Select(i => i.Text));
            }
            finally
            {
                Terminar(p);
            }
            // Con Redirector.cfg cortado a la mitad arranca igual, con los puertos que alcanzo a leer
            string cfg = Path.Combine(Application.StartupPath, "Redirector.cfg");
            byte[] datos = File.ReadAllBytes(cfg);
            // Keeps the first half of the bytes Iniciar wrote, so a 200-byte file becomes 100
            // bytes and the reader runs out mid-file. The connect below then requires that COM5
            // was still among the ports read.
            File.WriteAllBytes(cfg, datos.Take(datos.Length / 2).ToArray());
            // Built directly rather than through Iniciar, so the truncated file is not rewritten.
            p = new cPrincipal();
            try
            {
                using (TcpClient programa = Abrir(5))
                    Assert.True(programa.Connected);
            }
            finally
            {
                Terminar(p);
            }
        }

        [Fact]
        public void Configuracion_ActivaPuertosYGuardaAlCerrar()
        {
            cPrincipal p = Iniciar(null);
            cPrincipal p2 = null;
            try
            {
                Menu(p, "Configuration...");
                FormConfigurar f = Ventana<FormConfigurar>();
                CheckedListBox coms = Control<CheckedListBox>(f, "listaComs");
                // List indices are the COM number minus one, so items 2 and 4 are COM3 and COM5.
                coms.SetItemChecked(2, true);
                coms.SetItemChecked(4, true);
                Control<Button>(f, "botonAplicar").PerformClick();
                // The successful connect shows that applying created COM3. Close releases it at
                // once.
                Abrir(3).Close();
                Control<ComboBox>(f, "comboCom").SelectedItem = "COM5";
                Control<CheckBox>(f, "checkRecuperar").Checked = true;
                Control<ComboBox>(f, "comboDSR").SelectedIndex = CONTROL_FLUJO.STATUS;
                Control<TextBox>(f, "textHost").Text = "localhost";
                Control<NumericUpDown>(f, "numPuerto").Value = 4321;
                Control<Button>(f, "botonGuardarMW").PerformClick();
                // Asserts that the port typed in numPuerto reaches element 0 of v_propiedades.
                Assert.Equal((ushort)4321, Campo<cPropiedades[]>(p, "v_propiedades")[0].Puerto);
                f.Close();

                // COM3 se borra; lo guardado es lo de antes y se carga al volver a arrancar
                Menu(p, "Configuration...");
                f = Ventana<FormConfigurar>();
                // Reopening the form must show COM3 and COM5 still checked from the earlier apply.
                Assert.Equal(new int[] { 2, 4 }, Control<CheckedListBox>(f, "listaComs").CheckedIndices.Cast<int>());
                Control<CheckedListBox>(f, "listaComs").SetItemChecked(2, false);
                Control<CheckedListBox>(f, "listaComs").SetItemChecked(4, false);
                Control<Button>(f, "botonAplicar").PerformClick();
                // Once COM3 is unchecked and applied, nothing listens on its TCP port, so the
                // TcpClient constructor throws SocketException.
                Assert.Throws<SocketException>(() => Abrir(3));

                // A second instance reads what was saved. COM5 must carry Recuperar, DSR STATUS
                // and the host, while COM4 (index 3) keeps Recuperar off, showing the settings
                // went to the right port.
                p2 = new cPrincipal();
                cPropiedades com5 = Campo<cPropiedades[]>(p2, "v_propiedades")[4];
                Assert.True(com5.Habilitado && com5.Recuperar && !Campo<cPropiedades[]>(p2, "v_propiedades")[3].Recuperar);
                Assert.Equal(CONTROL_FLUJO.STATUS, com5.DSR);
                Assert.Equal("localhost", com5.DirHost);
            }
            finally
            {
                Terminar(p);
                // p2 stays null if an assertion failed before it was built.
                if (p2 != null)
                    Terminar(p2);
            }
        }

        [Fact]
        public void Configuracion_NoBorraUnPuertoAbierto()
        {
            cPrincipal p = Iniciar(null, 5);
            try
            {
                using (TcpClient programa = Abrir(5))
                {
                    // Waits until the program sees the port as connected before deletion is tried.
                    Assert.True(Esperar(() => Campo<bool>(p, "vsPortConectado")));
                    Menu(p, "Configuration...");
                    FormConfigurar f = Ventana<FormConfigurar>();
                    Control<CheckedListBox>(f, "listaComs").SetItemChecked(4, false);
                    // Armed before the click because a MessageBox shown during PerformClick runs
                    // its own message loop. This WinForms timer still ticks in that loop and
                    // closes the box.
                    Func<string> aviso = CerrarMensaje();
                    Control<Button>(f, "botonAplicar").PerformClick();
                    Assert.Equal("Virtual Port COM5 is being used, it can't be deleted.", aviso());
                    // The refused delete must leave COM5 checked.
                    Assert.True(Control<CheckedListBox>(f, "listaComs").GetItemChecked(4));
                }
            }
            finally
            {
                Terminar(p);
            }
        }

        [Fact]
        public void GRDs_ActualizarYElegirDesdeElMenu()
        {
            cServidorMW mw = ServidorMW();
            cPrincipal p = Iniciar(MW);
            try
            {
                Func<string> aviso = CerrarMensaje();
                Menu(p, "Update GRDs' list...");
                Assert.Equal("MW Connection successful", aviso());
                // Goes into the submenu filled by the update and clicks "202 - Sur". That entry is
                // then expected at index 1 and checked.
                Menu(p, "Select GRD...", "202 - Sur");
                Assert.True(Menu(p, "Select GRD...").MenuItems[1].Checked);
                // A fresh cLogin is expected to build its string from user, password and the
                // chosen GRD, ended by a carriage return.
                Assert.Equal("operador,clave,202\r", new cLogin().loginString);
            }
            finally
            {
                mw.Detener();
                Terminar(p);
            }
        }

        [Fact]
        public void GRDs_ResultadosDeError()
        {
            cServidorMW mw = ServidorMW();
            try
            {
                // Each case depends on the accounts in usuarios.txt beside the test binaries:
                // wrong password, unknown user, and a user with no GRDs.
                Assert.Equal(cLogin.RESULT_PASS_INVAL, new cLogin(new cPropiedadesMW("127.0.0.1", MW_PUERTO, "operador", "otra")).result);
                Assert.Equal(cLogin.RESULT_USER_INVAL, new cLogin(new cPropiedadesMW("127.0.0.1", MW_PUERTO, "nadie", "clave")).result);
                Assert.Equal(cLogin.RESULT_NO_GRDs, new cLogin(new cPropiedadesMW("127.0.0.1", MW_PUERTO, "invitado", "clave")).result);
            }
            finally
            {
                mw.Detener();
            }
            // Checked after Detener, so nothing listens on MW_PUERTO and the login reports a
            // connection error.
            Assert.Equal(cLogin.RESULT_CONNECTION_ERR, new cLogin(MW).result);
        }

        [Fact]
        public void Redireccion_LosDatosVanYVuelvenPorElMW()
        {
            cServidorMW mw = ServidorMW();
            cPrincipal p = Iniciar(MW, 5);
            new cLogin(MW).save();
            try
            {
                using (TcpClient programa = Abrir(5))
                {
                    Enviar(programa, "hola");
                    // Reads exactly the 4 bytes sent. Recibir returns fewer characters if 10 s
                    // pass without data.
                    Assert.Equal("hola", Recibir(programa, 4));
                }
            }
            finally
            {
                mw.Detener();
                Terminar(p);
            }
        }

        [Fact]
        public void Redireccion_LoGuardadoSinConexionLlegaAlReconectar()
        {
            // The MW runs only long enough for the login and save, so COM5 is later opened with no
            // MW listening.
            cPrincipal p = Iniciar(MW, 5);
            cServidorMW mw = ServidorMW();
            new cLogin(MW).save();
            mw.Detener();
            // Turns on Recuperar for COM5 in memory, without the configuration form.
            Campo<cPropiedades[]>(p, "v_propiedades")[4].Recuperar = true;
            try
            {
                using (TcpClient programa = Abrir(5))
                {
                    Esperar(() => Campo<bool>(p, "vsPortConectado"));
                    Enviar(programa, "guardado");
                    // Waits until the sent bytes sit in COM5's backup buffer.
                    Esperar(() => false == Campo<cBuffer>(Campo<cConexion[]>(p, "v_conexion")[4], "b_backUp").IsEmpty);
                    // A new server replaces the stopped one. The 8 stored bytes of "guardado" must
                    // then arrive and come back. This server is the one stopped in finally.
                    mw = ServidorMW();
                    Assert.Equal("guardado", Recibir(programa, 8));
                }
            }
            finally
            {
                mw.Detener();
                Terminar(p);
            }
        }

        [Fact]
        public void Redireccion_SegundoPuertoAbiertoQuedaBloqueado()
        {
            cServidorMW mw = ServidorMW();
            cPrincipal p = Iniciar(MW, 3, 5);
            try
            {
                Menu(p, "State...");
                FormEstado f = Ventana<FormEstado>();
                ListView.ListViewItemCollection filas = Control<ListView>(f, "listaEstado").Items;
                using (TcpClient programa = Abrir(3))
                {
                    // Column 9 holds the connection state. Row 0 is COM3 and row 1 is COM5.
                    Assert.True(Esperar(() => filas[0].SubItems[9].Text == "Conectado"));
                    // While COM3 holds the connection, a program opening COM5 is expected to
                    // appear as Bloqueado.
                    using (TcpClient segundo = Abrir(5))
                        Assert.True(Esperar(() => filas[1].SubItems[9].Text == "Bloqueado"));
                }
                // After both clients close, COM3 must return to Desconectado and COM5's column 1
                // to Cerrado.
                Assert.True(Esperar(() => filas[0].SubItems[9].Text == "Desconectado" && filas[1].SubItems[1].Text == "Cerrado"));
            }
            finally
            {
                mw.Detener();
                Terminar(p);
            }
        }

        [Fact]
        public void Estado_UnaFilaPorPuertoCadaSegundo()
        {
            cServidorMW mw = ServidorMW();
            cPrincipal p = Iniciar(MW, 3, 5);
            new cLogin(MW).save();
            try
            {
                Menu(p, "State...");
                FormEstado f = Ventana<FormEstado>();
                ListView.ListViewItemCollection filas = Control<ListView>(f, "listaEstado").Items;
                using (TcpClient programa = Abrir(5))
                {
                    Enviar(programa, "abc");
                    Recibir(programa, 3);
                    // Columns 2 and 3 are expected to reach 3, the length of "abc", once the echo
                    // is read back.
                    Assert.True(Esperar(() => filas[1].SubItems[2].Text == "3" && filas[1].SubItems[3].Text == "3"));
                    Assert.Equal(new string[] { "COM5", "Abierto", "3", "3", "-", "X", "X", "-", "X", "Conectado", "101" },
                        filas[1].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text));
                    // COM3 stays Cerrado because no program opened it.
                    Assert.Equal("Cerrado", filas[0].SubItems[1].Text);
                }
                f.Close();
                // Closing the form must clear formEstado and stop COM5's timerEstado, so no rows
                // are refreshed afterwards.
                Assert.Null(Campo<FormEstado>(p, "formEstado"));
                Assert.False(Campo<System.Windows.Forms.Timer>(Campo<cConexion[]>(p, "v_conexion")[4], "timerEstado").Enabled);
            }
            finally
            {
                mw.Detener();
                Terminar(p);
            }
        }

        [Fact]
        public void Monitor_MuestraFiltraYLimpiaLasLineasQueVanAlLog()
        {
            cPrincipal p = Iniciar(null, 3, 5);
            try
            {
                Menu(p, "Monitor...");
                FormMonitor f = Ventana<FormMonitor>();
                RichTextBox texto = Control<RichTextBox>(f, "textoMonitor");
                using (TcpClient programa = Abrir(5))
                    Assert.True(Esperar(() => texto.Text.Contains("COM5: Virtual Port:OPENED") && texto.Text.Contains("COM5: CONNECTING...")));
                // The same line must also be in the log file named by cLogger.Path and
                // cLogger.Name.
                Assert.Contains("COM5: Virtual Port:OPENED", File.ReadAllText(Path.Combine(cLogger.Path, cLogger.Name)));

                Control<Button>(f, "botonLimpiar").PerformClick();
                Assert.Equal("", texto.Text);
                Control<Button>(f, "botonFiltro").PerformClick();
                // The filter window is the first form owned by the monitor. Its items are the
                // enabled ports.
                CheckedListBox filtro = Control<CheckedListBox>(f.OwnedForms[0], "listaFiltro");
                Assert.Equal(new string[] { "COM3", "COM5" }, filtro.Items.Cast<string>());
                // Unchecks COM5. Opening COM5 first gives any COM5 line a chance to appear before
                // the COM3 line is awaited.
                filtro.SetItemChecked(1, false);
                using (TcpClient programa = Abrir(5)) { }
                using (TcpClient programa = Abrir(3))
                    Assert.True(Esperar(() => texto.Text.Contains("COM3: Virtual Port:OPENED")));
                Assert.DoesNotContain("COM5", texto.Text);
            }
            finally
            {
                Terminar(p);
            }
        }

        [Fact]
        public void Log_RotaAlPasarSuTamano()
        {
            string log = Path.Combine(cLogger.Path, cLogger.Name);
            // Empties the log directory so only files made here are checked.
            foreach (string archivo in Directory.GetFiles(cLogger.Path))
                File.Delete(archivo);
            // Three entries of about 1000 characters, each followed by a size check. The asserts
            // expect the newest rotated text in _0, the oldest in _2, and only the later line in
            // the current log.
            for (int i = 0; i < 3; i++)
            {
                cLogger.Add(new string('x', 1000) + i, 0);
                cLogger.RevisarLongitud();
            }
            cLogger.Add("nuevo", 0);
            Assert.Contains("x2", File.ReadAllText(log + "_0"));
            Assert.Contains("x0", File.ReadAllText(log + "_2"));
            Assert.DoesNotContain("x", File.ReadAllText(log));
        }

        [Fact]
        public void Buffer_GuardaHastaSuTamanoYSeVaciaAlLeer()
        {
            // Capacity 4 keeps 1, 2, 3 and only the 4 of the second write, so 5 is dropped.
            // Reading Buffer returns the four bytes and leaves it empty.
            cBuffer b = new cBuffer(4);
            b.Buffer = new byte[] { 1, 2, 3 };
            b.Buffer = new byte[] { 4, 5 };
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, b.Buffer);
            Assert.True(b.IsEmpty);
        }

        [Fact]
        public void Salir_TerminaElBucleDeMensajes()
        {
            cPrincipal p = Iniciar(null);
            bool salio = true;
            // The salir timer clicks Exit on its first tick, using the default interval.
            System.Windows.Forms.Timer salir = new System.Windows.Forms.Timer();
            salir.Tick += delegate { salir.Stop(); Menu(p, "Exit"); };
            System.Windows.Forms.Timer limite = new System.Windows.Forms.Timer();
            limite.Interval = 10000;
            // Fallback: after 10 s it ends the loop itself and marks the test as failed.
            limite.Tick += delegate { salio = false; Application.ExitThread(); };
            salir.Start();
            limite.Start();
            // A message loop with no form. It ends only through Exit or the fallback timer.
            Application.Run();
            // Stopped so it cannot fire during a later test.
            limite.Stop();
            Assert.True(salio);
        }
    }
}
