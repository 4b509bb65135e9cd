// STAND-IN: reemplazo plano del servidor MW, que no se tiene aqui. Escucha en 127.0.0.1 en el
// puerto de la linea de comandos y lee usuarios.txt, a su lado. Una primera linea
// "usuario,clave,-99" se contesta con el XML de cLoginConf (result 0 con sus GRDs, -1 usuario
// desconocido, -2 clave invalida) y se cierra; una primera linea "usuario,clave,grd\r" valida
// abre la sesion y desde ahi devuelve cada byte que recibe; cualquier otra cierra la conexion.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Serialization;

namespace MWServidor
{
    /// <summary>
    /// Lo que el redirector deserializa como su cLoginConf
    /// </summary>
    public class cLoginConf
    {
        public int selectedIndex = 0;
        public string user = "";
        public string pass = "";
        public int[] grds = null;
        public string[] descrip = null;
        public int result = 0;
    }

    public class cServidorMW
    {
        private const string SOLICITAR_GRDS = "-99";

        private Dictionary<string, cLoginConf> usuarios = new Dictionary<string, cLoginConf>();
        private List<TcpClient> clientes = new List<TcpClient>();
        private TcpListener listener;

        /// <summary>
        /// Lineas del archivo: usuario,clave,grd:descripcion;grd:descripcion ('#' comenta)
        /// </summary>
        public cServidorMW(int puerto, string archivoUsuarios)
        {
            foreach (string linea in File.ReadAllLines(archivoUsuarios))
            {
                if (linea.Trim() == "" || linea.StartsWith("#"))
                    continue;
                string[] campos = linea.Split(',');
                string[] grds = campos[2].Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                cLoginConf conf = new cLoginConf();
                conf.user = campos[0];
                conf.pass = campos[1];
                conf.grds = new int[grds.Length];
                conf.descrip = new string[grds.Length];
                for (int i = 0; i < grds.Length; i++)
                {
                    conf.grds[i] = int.Parse(grds[i].Split(':')[0]);
                    conf.descrip[i] = grds[i].Split(':')[1];
                }
                this.usuarios[conf.user] = conf;
            }
            this.listener = new TcpListener(IPAddress.Loopback, puerto);
        }

        public void Iniciar()
        {
            this.listener.Start();
            Thread t = new Thread(this.Aceptar);
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Deja de escuchar y corta las sesiones abiertas
        /// </summary>
        public void Detener()
        {
            this.listener.Stop();
            lock (this.clientes)
                foreach (TcpClient c in this.clientes)
                    c.Close();
        }

        private void Aceptar()
        {
            try
            {
                while (true)
                {
                    TcpClient c = this.listener.AcceptTcpClient();
                    lock (this.clientes)
                        this.clientes.Add(c);
                    Thread t = new Thread(this.Atender);
                    t.IsBackground = true;
                    t.Start(c);
                }
            }
            catch (SocketException)
            {
                // Detener
            }
        }

        private void Atender(object o)
        {
            TcpClient c = (TcpClient)o;
            try
            {
                NetworkStream ns = c.GetStream();
                StringBuilder linea = new StringBuilder();
                int b;
                while ((b = ns.ReadByte()) >= 0 && b != '\r' && b != '\n')
                    linea.Append((char)b);
                string[] campos = linea.ToString().Split(',');
                cLoginConf conf;
                if (campos.Length != 3 || !this.usuarios.TryGetValue(campos[0], out conf))
                    conf = null;

                if (campos.Length == 3 && campos[2] == SOLICITAR_GRDS)
                {
                    cLoginConf respuesta = conf;
                    if (conf == null || conf.pass != campos[1])
                    {
                        respuesta = new cLoginConf();
                        respuesta.result = (conf == null) ? -1 : -2;
                    }
                    StreamWriter sw = new StreamWriter(ns);
                    new XmlSerializer(typeof(cLoginConf)).Serialize(sw, respuesta);
                    sw.Flush();
                    Console.WriteLine("GRDs pedidos por " + campos[0] + ": result " + respuesta.result);
                }
                else if (conf != null && conf.pass == campos[1] && Array.IndexOf(conf.grds, int.Parse(campos[2])) >= 0)
                {
                    Console.WriteLine("Login de " + conf.user + " en GRD " + campos[2]);
                    byte[] buf = new byte[1024];
                    int n;
                    while ((n = ns.Read(buf, 0, buf.Length)) > 0)
                        ns.Write(buf, 0, n);
                }
                else
                    Console.WriteLine("Login rechazado: " + linea);
            }
            catch (Exception e)
            {
                Console.WriteLine("Conexion cortada: " + e.Message);
            }
            c.Close();
            lock (this.clientes)
                this.clientes.Remove(c);
        }

        /// <summary>
        /// MWServidor.exe puerto
        /// </summary>
        public static void Main(string[] args)
        {
            cServidorMW servidor = new cServidorMW(int.Parse(args[0]),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "usuarios.txt"));
            servidor.Iniciar();
            Console.WriteLine("MW stand-in en 127.0.0.1:" + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
