using System;
using System.Xml;
using System.Xml.Serialization;
using System.Windows.Forms;
using System.Net;
using System.Net.Sockets;
using System.IO;

namespace DORRETIX
{
    /// <summary>
    /// XmlSerializer form of the login settings, so the public field names are the XML element
    /// names. The defaults mean no GRD list, with result RESULT_CONNECTION_ERR.
    /// </summary>
    public class cLoginConf
    {
        public int selectedIndex = 0;
        public string user = "";
        public string pass = "";
        public int[] grds = null;
        public string[] descrip = null;
        public int result = cLogin.RESULT_CONNECTION_ERR; // Error al tratar de cargar los grds
    }
	/// <summary>
	/// Summary description for cLogin.
	/// </summary>
	public class cLogin
	{

        // espere 1 seg por el server
        private const int MW_TOUT = 1000;
        // OJO TIENE QUE COINCIDIR CON MW.
        private const int SOLICITAR_GRDS  = -99;

        public const int RESULT_OK = 0;
        public const int RESULT_USER_INVAL = -1;
        public const int RESULT_PASS_INVAL = -2;
        public const int RESULT_CONNECTION_ERR = -3;
        public const int RESULT_NO_GRDs = -4;


        private cLoginConf conf;
        private cPropiedadesMW _propiedadesMW;
        string _confFile = Application.StartupPath + "\\conf.mlg";


        /// <summary>
        /// Ctor cuando es el gestor (aqui se guarda estado online)
        /// </summary>
        public cLogin()
        {
            // Reads conf.mlg from the program folder. A missing or unreadable XML file leaves the
            // defaults.
            XmlSerializer serializer = new XmlSerializer(typeof(cLoginConf));
            if (System.IO.File.Exists(_confFile))
            {
                Stream stream = new FileStream(_confFile, FileMode.Open, FileAccess.Read, FileShare.Read);    
                try { conf = (cLoginConf)serializer.Deserialize(stream); }
                catch (InvalidOperationException) { conf = new cLoginConf(); }
                finally { stream.Close(); }
            }
            else
                conf = new cLoginConf();
        }

        // si es un redir, sean lo q sea se conecta al mw y levanta la config online...
        public cLogin(cPropiedadesMW propiedadesMW)
        {
            conf = new cLoginConf();
            _propiedadesMW = propiedadesMW;
            getListadoGRDs();
        }


        /// <summary>
        /// Conexión al MW para luego interpretar la respuesta en forma
        /// de objeto cLoginConf serializado.
        /// </summary>
        private void getListadoGRDs()
        {
            // Request line "user,pass,-99". The third field asks for the GRD list instead of
            // naming a GRD.
            string login_Grd_Solicitar = _propiedadesMW.Usuario + "," + _propiedadesMW.Contrasena + "," + SOLICITAR_GRDS.ToString();
            // creo que todos terminan con \n o...
            XmlSerializer serializer = new XmlSerializer(typeof(cLoginConf));
            NetworkStream ns = null;
            StreamWriter sw = null;
            StreamReader sr = null;
            IPHostEntry DNSResolve;
            try
            {
                DNSResolve = Dns.GetHostByName(_propiedadesMW.DirHost);
                // puede generar excepcion si no tengo internet o si el nombre de host esta mal y la dns no resuelve
            }
            catch (Exception e)
            {
                string s = e.Message;
                // On DNS failure conf keeps its defaults, so result reports RESULT_CONNECTION_ERR.
                return;
            }
              

            IPEndPoint serverAdress = new IPEndPoint(DNSResolve.AddressList[0], _propiedadesMW.Puerto);
            TcpClient serverConnect = new TcpClient();
            serverConnect.ReceiveTimeout = MW_TOUT;

            try
            {
                serverConnect.Connect(serverAdress);
                ns = serverConnect.GetStream();
                sw = new StreamWriter(ns);
                sr = new StreamReader(ns);

                sw.WriteLine(login_Grd_Solicitar);
                sw.Flush();
                sw = null;

                XmlReaderSettings settings = new XmlReaderSettings();
                // The reply is read with DTDs refused and no resolver, so it cannot pull in
                // external content.
                settings.DtdProcessing = DtdProcessing.Prohibit;
                settings.XmlResolver = null;
                // conf is replaced only when the whole reply deserializes. On any exception it
                // keeps the defaults.
                conf = (cLoginConf)serializer.Deserialize(XmlReader.Create(sr, settings));
                // A reply of OK with no GRDs is turned into RESULT_NO_GRDs.
                if ((cantGRDs <= 0) && (result == RESULT_OK))
                    conf.result = RESULT_NO_GRDs;  // no recibi nada...
            }
            catch (IOException IOe)
            {
                string s = IOe.Message;
                // si me deconecté del server porque se cayo (comprobado)
            }
            catch (SocketException e)
            {
                string s = e.Message;
                // Si el MW me tiro desde el otro lado (Comprobado)
            }
                
            catch (Exception e)
            {
                string s = e.Message;
                return;
            }
            finally
            {
                if (sw != null)
                    sw.Close();
                if (sr != null)
                    sr.Close();
                if (ns != null)
                    ns.Close();
                if (serverConnect != null)
                    serverConnect.Close();
            }
        }

        /// <summary>
        /// Path absoluto del archivo de configuración
        /// </summary>
        public string confPath
        {
            get { return System.IO.Path.GetFullPath(_confFile); }
        }

        /// <summary>
        /// String que te da el login en forma completa.
        /// Solo funciona en caso de que cantGRDs > 0
        /// </summary>
        public string loginString
        {
            // Format "user,pass,grd\r", for example "u,p,7\r". It is empty when selectedIndex is
            // past the list, which always holds while the list is null, since cantGRDs is then -1.
            get
            {
                if (selectedIndex >= cantGRDs) 
                    return "";

                string stLogin =  conf.user+","+
                    conf.pass+","+
                    conf.grds[selectedIndex].ToString()+"\r";

                return stLogin;

            }
        }


        public string getGRDLogin(string grdID)
        {
            // Throws FormatException on non-numeric text before the list is checked.
            int _grdID = Int32.Parse(grdID);

             if (cantGRDs <= 0 )
                 return "";

              foreach (int grd in conf.grds)
                 if (_grdID == grd)
                 {
                    // Built from grdID as passed in, not from the stored number.
                    string login_grdID = conf.user + "," +
                      conf.pass + "," + grdID + "\r";
                    return login_grdID;
                 }
              
             return "";
          }
        /// <summary>
        /// Cantidad de grds cargados, -1 si no hay lista
        /// </summary>
        public int cantGRDs
        {
            get
            {
                // -1 separates "no list received" from an empty list, which gives 0.
                if (conf.grds == null)
                    return -1;
                return conf.grds.Length;
            }
        }
        public int getGRD(int index)
        {
            if (index >= cantGRDs)
                return -1;
            return conf.grds[index];
        }

        /// <summary>
        /// Descripcion del grd en la posicion indicada
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public string getDescripcion(int index)
        {
            // descrip is indexed with the grds count, so the two arrays are expected to be
            // parallel.
            if (index >= cantGRDs)
                return "";
            return conf.descrip[index];
        }

        /// <summary>
        /// Resultado de si fue o no exitoso el login con el MW, para levantar
        /// sus grds y descripsiones.
        /// </summary>
        public int result
        {
            get { return conf.result; }
        }


        /// <summary>
        /// Index del grd habilitado
        /// </summary>
        public int selectedIndex
        {
            get { return conf.selectedIndex; }
            set
            {
                // Out-of-range values are ignored. Each accepted value is written to conf.mlg at
                // once.
                if (value < cantGRDs && value >= 0)
                {
                    conf.selectedIndex = value;
                    save();
                }
            }
        }

        public void save()
        {
            XmlSerializer serializer = new XmlSerializer(typeof(cLoginConf));
            // FileMode.Create overwrites the whole file on every save.
            System.IO.Stream stream = new FileStream(_confFile, FileMode.Create);
            try { serializer.Serialize(stream, conf); }
            finally { stream.Close(); }

        }

	}
}
