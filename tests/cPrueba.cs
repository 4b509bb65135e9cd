using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DORRETIX;
using MWServidor;

namespace DORRETIX.Tests
{
    /// <summary>
    /// Ayudas de las pruebas: arrancan el programa como lo hace cMain y lo manejan como un usuario.
    /// </summary>
    public static class cPrueba
    {
        public const int MW_PUERTO = 45999;
        private const int PUERTO_BASE = 45000;

        /// <summary>
        /// Puertos propios, lejos de los de un redirector o MW que este corriendo en la maquina.
        /// </summary>
        static cPrueba()
        {
            Environment.SetEnvironmentVariable("VSPORT_PUERTO_BASE", PUERTO_BASE.ToString());
        }

        /// <summary>
        /// Deja Redirector.cfg y MW.cfg con los COMs habilitados y arranca un cPrincipal nuevo.
        /// </summary>
        public static cPrincipal Iniciar(cPropiedadesMW mw, params ushort[] coms)
        {
            foreach (string archivo in new string[] { "Redirector.cfg", "MW.cfg", "conf.mlg" })
                File.Delete(Path.Combine(Application.StartupPath, archivo));
            cPrincipal p = new cPrincipal();
            foreach (ushort com in coms)
                Campo<cPropiedades[]>(p, "v_propiedades")[com - 1].Habilitado = true;
            p.SerializeNow();
            if (mw != null)
            {
                typeof(cPrincipal).GetField("propiedadesMW", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(p, mw);
                p.SerializeMW();
            }
            Campo<NotifyIcon>(p, "_notifiIcon").Dispose();
            return new cPrincipal();
        }

        /// <summary>
        /// Borra los puertos virtuales que quedaron, para la prueba siguiente.
        /// </summary>
        public static void Terminar(cPrincipal p)
        {
            foreach (cConexion c in Campo<cConexion[]>(p, "v_conexion"))
                if (c != null)
                    Esperar(() => c.DeleteCOM());
            Application.DoEvents();
            foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                f.Close();
            Campo<NotifyIcon>(p, "_notifiIcon").Dispose();
        }

        public static T Campo<T>(object o, string nombre)
        {
            return (T)o.GetType().GetField(nombre, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        /// <summary>
        /// Hace click en un item del menu del icono; la ruta baja por los submenus.
        /// </summary>
        public static MenuItem Menu(cPrincipal p, params string[] ruta)
        {
            Menu menu = Campo<NotifyIcon>(p, "_notifiIcon").ContextMenu;
            foreach (string texto in ruta)
                menu = menu.MenuItems.Cast<MenuItem>().First(i => i.Text == texto);
            ((MenuItem)menu).PerformClick();
            return (MenuItem)menu;
        }

        public static T Ventana<T>() where T : Form
        {
            return Application.OpenForms.OfType<T>().Last();
        }

        public static T Control<T>(Form f, string nombre) where T : Control
        {
            return (T)f.Controls.Find(nombre, true)[0];
        }

        /// <summary>
        /// Atiende los mensajes de la ventana hasta que se cumple la condicion, 10 s a lo sumo.
        /// </summary>
        public static bool Esperar(Func<bool> condicion)
        {
            DateTime fin = DateTime.Now.AddSeconds(10);
            while (!condicion())
            {
                if (DateTime.Now > fin)
                    return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        /// <summary>
        /// Un programa que abre el COM: se conecta al puerto TCP del stand-in.
        /// </summary>
        public static TcpClient Abrir(ushort com)
        {
            return new TcpClient("127.0.0.1", PUERTO_BASE + com);
        }

        public static string Recibir(TcpClient programa, int cant)
        {
            byte[] datos = new byte[cant];
            int leidos = 0;
            while (leidos < cant)
            {
                IAsyncResult r = programa.GetStream().BeginRead(datos, leidos, cant - leidos, null, null);
                if (!Esperar(() => r.IsCompleted))
                    break;
                leidos += programa.GetStream().EndRead(r);
            }
            return Encoding.ASCII.GetString(datos, 0, leidos);
        }

        public static void Enviar(TcpClient programa, string texto)
        {
            programa.GetStream().Write(Encoding.ASCII.GetBytes(texto), 0, texto.Length);
        }

        public static cServidorMW ServidorMW()
        {
            cServidorMW mw = new cServidorMW(MW_PUERTO, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "usuarios.txt"));
            mw.Iniciar();
            return mw;
        }

        /// <summary>
        /// Cierra el proximo MessageBox que se muestre y devuelve su texto.
        /// </summary>
        public static Func<string> CerrarMensaje()
        {
            string texto = null;
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = 50;
            timer.Tick += delegate
            {
                Form f = Application.OpenForms.Cast<Form>().FirstOrDefault(v => v.GetType().Name == "MessageBoxForm");
                if (f != null)
                {
                    texto = Campo<string>(f, "msgbox_text");
                    timer.Stop();
                    f.Close();
                }
            };
            timer.Start();
            return () => texto;
        }
    }
}
