/*
 * Bridges a virtual serial port to a TCP server: when a client opens the port, it applies the
 * configured DCD/DSR lines, resolves the host, connects asynchronously, sends a login line and
 * then writes every received TCP byte into the port. A worker thread started on open polls the
 * port and sends its bytes over the socket while the state is CONECTADO, or stores them in a
 * backup buffer while it is not. The shared string s_estado decides whether data flows and how
 * STATUS-mode lines are driven, so it is read by the worker thread, socket callbacks and port
 * events alike. Socket failures go through fallaEnTCP, which may wait and rebuild the connection
 * from the DNS step. A one-second timer publishes a status snapshot, and a second timer can
 * trigger a reconnect.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using System.Runtime.CompilerServices;

namespace DORRETIX
{
	/// <summary>
	/// Summary description for cConexion.
	/// </summary>
    public class cConexion: Form
    {
        /// <summary>
        /// ActiveX virtual port; its open/close, signal and settings events drive the whole
        /// connection life cycle.
        /// </summary>
        private AxVSPortLib.AxVSPortAx VsPort;
        /// <summary>
        /// Replaced by a new socket on every connect attempt; WaitDNS_Resolve closes the previous
        /// one first.
        /// </summary>
        private System.Net.Sockets.Socket s;
        private cPropiedades o_propiedades;

                
        // esta nueva version solo admite 1 x server
        // ahora admitimos max 1000 para coincidir con la cap de los otros redirectores
        private const short MAX_BUFFER = 1000;
        /// <summary>
        /// Used as the interval of both timers and as the wait before a reconnect attempt.
        /// </summary>
        private const int MS_REINTENTO = 1000;    // 1 x segundo 

        /// <summary>
        /// Port and connection state texts; s_estado takes one of these and is published as field 9
        /// of the status snapshot.
        /// </summary>
        private const string CLOSED = "Cerrado";
        public const string OPENED = "Abierto";
        public const string BLOQUEADO = "Bloqueado";
        private const string DESCONECTADO = "Desconectado";
        private const string DESCONECTANDO = "Desconectando...";
        private const string CONECTANDO = "Conectando...";
        private const string REINTENTANDO = "Reintentando...";
        private const string CONECTADO = "Conectado";
        /// <summary>
        /// Markers used for the line-signal fields of the status snapshot.
        /// </summary>
        private const string ON = "X";
        private const string OFF = "-";

        private System.Windows.Forms.Timer timerEstado;
        /// <summary>
        /// Set when the port reports handshake value 9; while true, each RTS change is also logged
        /// as a CTS change.
        /// </summary>
        private bool Control_X_Hardware = false;
        private System.Threading.Thread m_WorkerThread = null;
        /// <summary>
        /// Shared between the UI thread, socket callback threads and the worker thread; compared by
        /// value against the constants above.
        /// </summary>
        private string s_estado = DESCONECTADO;
        /// <summary>
        /// Keeps the Run loop alive; cleared when the port closes or when a receive error ends with
        /// no reconnect.
        /// </summary>
        private bool isComAbierto = false;

        private string dsr_estado = ON, cts_estado = ON, dcd_estado = ON,
            rts_estado = OFF, dtr_estado = OFF;
        /// <summary>
        /// Identifier of the selected entry from the login configuration, filled on open and
        /// cleared on close.
        /// </summary>
        private string grd_id = "";

        /// <summary>
        /// Single receive buffer reused by every BeginReceive, so each callback copies its bytes
        /// out before receiving again.
        /// </summary>
        private byte[] m_DataBuffer = new byte[MAX_BUFFER];

        /// <summary>
        /// Callback methods - see msdn:
        /// http://msdn.microsoft.com/library/default.asp?url=/library/en-us/cpguide/html/cpconnectingasynchronousstylewithasynccallback.asp
        /// </summary>
        private System.AsyncCallback callback_DnsRsl = null;
        /// <summary>
        /// Callbacks are created on first use and reused for every later asynchronous call.
        /// </summary>
        private System.AsyncCallback callback_CntTCP = null;
        private System.AsyncCallback callback_RcvTCP = null;
        private System.AsyncCallback callback_SndTCP = null;
        /// <summary>
        /// Backup de border by Error
        /// </summary>
        private cBuffer b_backUp = new cBuffer(1024);
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Byte counters reset on every open and close; shown in fields 2 and 3 of the status
        /// snapshot.
        /// </summary>
        private ulong SentBytes =0;
        private ulong RecvBytes = 0;
        private int cant_envios = 0;

        private System.Windows.Forms.Timer timerReestablecer;
        /// <summary>
        /// Receives the message of exceptions swallowed in socket callbacks.
        /// </summary>
        private string Error;

        #region Inicializa multihilo
 
        /// <summary>
        /// Both timers start stopped at MS_REINTENTO; ActivarEventosEstados and fallaEnTCP start
        /// them.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.timerEstado = new System.Windows.Forms.Timer(this.components);
            this.timerReestablecer = new System.Windows.Forms.Timer(this.components);
            // 
            // timerEstado
            // 
            this.timerEstado.Interval = MS_REINTENTO;
            this.timerEstado.Tick += new System.EventHandler(this.timerEstado_Tick);
            // 
            // timerReestablecer
            // 
            this.timerReestablecer.Interval = MS_REINTENTO;
            this.timerReestablecer.Tick += new System.EventHandler(this.timerReestablecer_Tick);
            // 
            // cConexion
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(292, 273);
            this.Name = "cConexion";

        }
        /// <summary>
        /// Subscribes the port events between BeginInit and EndInit, then hosts the control on this
        /// form so the ActiveX control can be created.
        /// </summary>
        private void InicializarVsPort()
        {
            ((System.ComponentModel.ISupportInitialize)(this.VsPort)).BeginInit();

            this.VsPort.OnOpenClose += new AxVSPortLib._IVSPortAxEvents_OnOpenCloseEventHandler(this.VsPort_OnOpenClose);
            this.VsPort.OnBaudRate += new AxVSPortLib._IVSPortAxEvents_OnBaudRateEventHandler(this.VsPort_OnBaudRate);
            this.VsPort.OnBreak += new AxVSPortLib._IVSPortAxEvents_OnBreakEventHandler(this.VsPort_OnBreak);
            this.VsPort.OnDTR += new AxVSPortLib._IVSPortAxEvents_OnDTREventHandler(this.VsPort_OnDTR);
            this.VsPort.OnRTS += new AxVSPortLib._IVSPortAxEvents_OnRTSEventHandler(this.VsPort_OnRTS);
            this.VsPort.OnHandflow += new AxVSPortLib._IVSPortAxEvents_OnHandflowEventHandler(this.VsPort_OnHandflow);
            this.VsPort.OnLineControl += new AxVSPortLib._IVSPortAxEvents_OnLineControlEventHandler(this.VsPort_OnLineControl);
            this.VsPort.OnRING += new System.EventHandler(this.VsPort_OnRING);
            this.VsPort.OnTimeouts += new AxVSPortLib._IVSPortAxEvents_OnTimeoutsEventHandler(this.VsPort_OnTimeouts);

            this.Controls.Add(this.VsPort);

            ((System.ComponentModel.ISupportInitialize)(this.VsPort)).EndInit();

        }


        /// <summary>
        /// Cantidad de clientes conectados
        /// </summary>
        static private ushort cant_conexiones = 0;



        #endregion


        #region COM


        /// <summary>
        /// VsPort must exist before InicializarVsPort wires its events; o_propiedades is only read
        /// once the port raises events or CrearCom is called.
        /// </summary>
        public cConexion(cPropiedades prop)
        {
            InitializeComponent(); // agregado para parche multithread
            
            VsPort = new AxVSPortLib.AxVSPortAx();
            InicializarVsPort();

            o_propiedades = prop;
            
        }

        /// <summary>
        /// Crea la instancia del componente Virtual Port
        /// </summary>
        /// <returns>Verdadero si se creo o se adjunto el puerto</returns>
        public bool CrearCom()
        {
            // Tries CreatePort first and falls back to Attach when creating fails; if the port
            // object already reports IsCreated, the result is false without trying either.
            bool creado;

            if (VsPort.IsCreated == false)
                if (VsPort.CreatePort(o_propiedades.Com))
                    creado = true;
                else
                    if (VsPort.Attach(o_propiedades.Com))
                        creado = true;
                    else
                        creado = false;
            else 
                creado = false;

            return creado;
        }

        /// <summary>
        /// Nombre del puerto
        /// </summary>
        public string Com
        {
            get{ return o_propiedades.Com; } 
        }

        /// <summary>
        /// Numero de puerto
        /// </summary>
        public ushort iCom
        {
            get 
            {
                // Drops the first three characters and parses the rest as decimal, e.g. "COM7"
                // gives 7; any other remainder makes Convert throw.
                return Convert.ToUInt16(o_propiedades.Com.Remove(0, 3), 10);
            } 
        }

        /// <summary>
        /// Destruye la instancia del componente VirtualPort
        /// </summary>
        /// <returns></returns>
        public bool DeleteCOM()
        {
            // Result comes straight from the port component's Delete.
            return VsPort.Delete();     
        }


        #endregion

        #region  simulador de padrinoesclavo PI-02 
     

    
        /// <summary>
        /// Activa o Desactiva el envio de Eventos relacionados a Estado
        /// </summary>
        /// <param name="activar"></param>
        public void ActivarEventosEstados(bool activar)
        {
            // Starting the timer makes timerEstado_Tick publish a snapshot every MS_REINTENTO ms
            // until stopped.
            if (activar == true)
                this.timerEstado.Start();
            else
                this.timerEstado.Stop();
        }


        /// <summary>
        /// Devuelve la cantidad de conexiones permitidas
        /// </summary>
        /// <returns></returns>
        private int GetConexionesPermitidas()
        {
            // With a limit of 1, a second port opened while another is counted goes to BLOQUEADO
            // instead of connecting.
            return 1;
        }

        # endregion


        #region Configuracion

        /// <summary>
        /// Applies the configured DCD and DSR modes when the port opens; STATUS starts low and is
        /// raised later by CambiarControlFlujo once connected.
        /// </summary>
        private void SetControlFlujo()
        {
            string Mensaje = "";
            // Data Carrier Detect
            switch (o_propiedades.DCD)
            {
                case DORRETIX.CONTROL_FLUJO.ON:
                    VsPort.SetDCD(true);
                    dcd_estado = ON;
                    Mensaje = "DCD: On";
                    break;
                case DORRETIX.CONTROL_FLUJO.OFF:
                    VsPort.SetDCD(false);
                    dcd_estado = OFF;
                    Mensaje = "DCD: Off";
                    break;
                case DORRETIX.CONTROL_FLUJO.STATUS:
                    VsPort.SetDCD(false);
                    dcd_estado = OFF;
                    Mensaje = "DCD: Off";
                    break;
            }
            // If the setting matches none of the cases, Mensaje is still empty and an empty line
            // is logged.
            OnEventLogged(Mensaje);

            // Data Set Ready
            switch (o_propiedades.DSR)
            {
                case DORRETIX.CONTROL_FLUJO.ON:
                    VsPort.SetDSR(true);
                    dsr_estado = ON;
                    Mensaje = "DSR: On";
                    break;
                case DORRETIX.CONTROL_FLUJO.OFF:
                    VsPort.SetDSR(false);
                    dsr_estado = OFF;
                    Mensaje = "DSR: Off";
                    break;
                case DORRETIX.CONTROL_FLUJO.STATUS:
                    VsPort.SetDSR(false);
                    dsr_estado = OFF;
                    Mensaje = "DSR: Off";
                    break;
            }
            OnEventLogged(Mensaje);
        }


        /// <summary>
        /// Touches only lines configured as STATUS, raising them when s_estado is CONECTADO and
        /// lowering them otherwise, so it must run after each change of s_estado.
        /// </summary>
        private void CambiarControlFlujo()
        {
            string Mensaje;

            // Data Carrier Detect
            if (o_propiedades.DCD == DORRETIX.CONTROL_FLUJO.STATUS)
            {
                if (s_estado == CONECTADO)
                {
                    VsPort.SetDCD(true);
                    dcd_estado = ON;
                    Mensaje = "DCD: On";
                }
                else
                {
                    VsPort.SetDCD(false);
                    dcd_estado = OFF;
                    Mensaje = "DCD: Off";
                }

                OnEventLogged(Mensaje);
            }

            // Data Set Ready
            if (o_propiedades.DSR == DORRETIX.CONTROL_FLUJO.STATUS)
            {
                if (s_estado == CONECTADO)
                {
                    VsPort.SetDSR(true);
                    dsr_estado  = ON;


                    Mensaje = "DSR: On";
                }
                else
                {
                    VsPort.SetDSR(false);
                    dsr_estado = OFF;
                    Mensaje = "DSR: Off";
                }

                OnEventLogged(Mensaje);
            }
        }
        #endregion






        #region COM EVENTS

        /// <summary>
        /// ASCII decoding for the log; bytes above 127 come out as '?'.
        /// </summary>
        private string ByteArrayToString(byte[] buffer, int size)
        {
            System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();
            return encoding.GetString(buffer, 0, size);
        }


        /// <summary>
        /// Open starts the connection and worker thread; close resets counters, decrements the
        /// shared count and closes the socket, and clearing isComAbierto also ends the Run loop.
        /// </summary>
        private void VsPort_OnOpenClose(object sender, AxVSPortLib._IVSPortAxEvents_OnOpenCloseEvent e)
        {
            isComAbierto = e.opened;
            OnConexionChanged(e.opened);
            string Mensaje = (e.opened == true) ? "Virtual Port:OPENED" : "Virtual Port:CLOSED";
            OnEventLogged(Mensaje);
            SentBytes = 0;
            RecvBytes = 0;
            if (isComAbierto == true)
            {
                // cliente conectado al servidor
                cLogin l = new cLogin();
                // A new cLogin reads the saved configuration; getGRD returns -1 when the saved
                // index is outside the list, so grd_id can be "-1".
                grd_id = l.getGRD(l.selectedIndex).ToString();
                this.SetControlFlujo();
                VsPort.SetStrictBaudrate(o_propiedades.StrictBaudRate);

                // Static, so the count covers every instance; e.g. with one port already open,
                // this open makes 2, which exceeds 1 and blocks.
                cant_conexiones++;
                if (cant_conexiones > this.GetConexionesPermitidas())
                {
                    this.s_estado = BLOQUEADO;
                    Mensaje = "Virtual Port:BLOCKED.";
                    OnEventLogged(Mensaje);
                }
                else
                {
                    // conectarse al server
                    s_estado = CONECTANDO;
                    Mensaje = "CONNECTING...";
                    OnEventLogged(Mensaje);
                    // Returns before the connection completes; Run starts right away and only
                    // sends once a callback sets CONECTADO.
                    WaitDNS_Resolve();
                    // thread para el control de flujo por hardware
                    m_WorkerThread = new Thread(new ThreadStart(this.Run));
                    m_WorkerThread.Name = "TX data " + this.Com;
                    m_WorkerThread.Start();
                }
            }
            else
            {
                // puerto desconectado, cerrando socket
                grd_id = "";
                // Guard keeps the unsigned counter from wrapping below zero.
                if (cant_conexiones > 0)
                    cant_conexiones--;
                this.s_estado = DESCONECTADO;
                        
                    // Lines are lowered first because s_estado is already DESCONECTADO; a socket
                    // that is not connected is still closed so a pending connect or retry ends.
                    if (s != null && s.Connected == true)
                    {
                        this.CambiarControlFlujo();
                        s.Shutdown(SocketShutdown.Both);
                        s.Close();
                    }
                    else if (s != null)
                        s.Close(); // conexion o reintento en curso
                                                
            }
        }

        private void VsPort_OnBaudRate(object sender, AxVSPortLib._IVSPortAxEvents_OnBaudRateEvent e)
        {
            string Mensaje = "BaudRate: "+Convert.ToString(e.baudrate);
            OnEventLogged(Mensaje);
        }

        /// <summary>
        /// Logs the handshake values in hex, then sets hardware flow mode from the handshake value.
        /// </summary>
        private void VsPort_OnHandflow(object sender, AxVSPortLib._IVSPortAxEvents_OnHandflowEvent e)
        {
            string Mensaje;
            StringBuilder Texto = new StringBuilder();

            Texto.AppendFormat("Flow Control:  CHSh:0x{0:X}, FR:0x{1:X}, XOnL:0x{2:X}, XOffL:0x{3:X}",
                                   e.controlHandShake,
                                   e.flowReplace,
                                   e.xOnLimit,
                                   e.xOffLimit);

            Mensaje = Texto.ToString();
            OnEventLogged(Mensaje);

            // Value 1 clears hardware mode and 9 sets it; any other value leaves
            // Control_X_Hardware as it was.
            switch (e.controlHandShake)
            {
                case 1: // CTS 
                    Control_X_Hardware = false;
                    OnEventLogged("CTS: " + "On");
                    break;
                case  9:
                    Control_X_Hardware = true;
                    break;                   
            }



        }

        private void VsPort_OnLineControl(object sender, AxVSPortLib._IVSPortAxEvents_OnLineControlEvent e)
        {
            string Mensaje;
            StringBuilder Texto = new StringBuilder();

            string paridad = "";
            // Maps parity codes 0 to 4 and stop-bit codes 0 to 2 to text; an unknown code leaves
            // an empty string.
            switch (e.parity)
            {
               case 0:
                    paridad = "None";    break;
                case 1:
                    paridad = "Odd"; break;
                case 2:
                    paridad = "Even"; break;
                case 3:
                    paridad = "Mark"; break;
                case 4:
                    paridad = "Space"; break;
                default:
                    break;
            }
            string bitStop = "";
            switch (e.stopBits)
            {
                case 0:
                    bitStop = "1"; break;
                case 1:
                    bitStop = "1.5"; break;
                case 2:
                    bitStop = "2"; break;
                default:
                    break;
            }
            string wordLenth = Convert.ToString(e.wordLength);
            
            // The arguments are strings, so the X specifier has no effect and the text follows
            // "0x" literally, e.g. "BitsStop: 0x1.5, Paridad: 0xEven, WordLength: 0x8".
            Texto.AppendFormat("Line Control:  BitsStop: 0x{0:X}, Paridad: 0x{1:X}, WordLength: 0x{2:x}",
                                    bitStop,
                                    paridad, 
                                    wordLenth);
            Mensaje = Texto.ToString();
            OnEventLogged(Mensaje);
        }

        private void VsPort_OnRING(object sender, EventArgs e)
        {
            string Mensaje = "RING Detect";
            OnEventLogged(Mensaje);
        }

      private void VsPort_OnRTS(object sender, AxVSPortLib._IVSPortAxEvents_OnRTSEvent e)
      {
          // Recorded for field 7 of the status snapshot.
          rts_estado = (e.rts == true) ? ON : OFF;

          string Mensaje = "RTS: " + ((e.rts == true) ? "On" : "Off");
          OnEventLogged(Mensaje);

          // In hardware flow mode the CTS the port sees follows RTS, so the change is logged as
          // CTS too.
          if (Control_X_Hardware == true)
              OnEventLogged("CTS: " + ((e.rts == true) ? "On" : "Off"));


      }

        private void VsPort_OnDTR(object sender, AxVSPortLib._IVSPortAxEvents_OnDTREvent e)
        {
            // Recorded for field 4 of the status snapshot.
            dtr_estado = (e.dtr == true) ? ON : OFF;

            string Mensaje = "DTR: " + ((e.dtr == true) ? "On" : "Off");
            OnEventLogged(Mensaje);
        }
        private void VsPort_OnTimeouts(object sender, AxVSPortLib._IVSPortAxEvents_OnTimeoutsEvent e)
        {

            string Mensaje;
            StringBuilder Texto = new StringBuilder();

            // The five serial timeout values, logged in hex.
            Texto.AppendFormat("Time out:  RIT:0x{0:X}, RTTM:0x{1:X}, RTTC:0x{2:X}, WTTM:0x{3:X}, WTTC:0x{4:X}",
                                          e.readIntervalTimeout,
                                          e.readTotalTimeoutMultiplier,
                                          e.readTotalTimeoutConstant,
                                          e.writeTotalTimeoutMultiplier,
                                          e.writeTotalTimeoutConstant);

            Mensaje = Texto.ToString();
            OnEventLogged(Mensaje);
        }

        private void VsPort_OnBreak(object sender, AxVSPortLib._IVSPortAxEvents_OnBreakEvent e)
        {
            string Mensaje = "BREAK: " + ((e.bBreak == true) ? "ON" : "OFF");
            OnEventLogged(Mensaje);
        }

        #endregion

        #region  S O C K E T   T C P / I P

        /// <summary>
        /// Devuelve la direccion si el texto tiene formato IP, si no null
        /// </summary>
        /// <param name="ip"></param>
        /// <returns></returns>
        private IPAddress isFormatoIP(string ip)
        {

            // comprobar formato pide Dirección IP y si no es una ip, entonces se intenta resolverla con un dns
            try
            {
                // Intentar resolver la ip
                return IPAddress.Parse(ip);
            }
            catch (FormatException ex)
            {
                string a = ex.Message;
                // A null result tells WaitDNS_Resolve to resolve the text as a host name; only
                // FormatException is caught.
                return null;
            }
        }

        /// <summary>
        /// Starts one connection attempt: a literal IP goes straight to BeginConnect, anything else
        /// goes through asynchronous DNS first.
        /// </summary>
        private void WaitDNS_Resolve()
        {
            string m;
            
            // intenta conectar con el server
            try
            {
                // Closing the previous socket keeps a retry from leaving the earlier attempt open.
                if (s != null)
                    s.Close(); // el socket del intento anterior
                IPAddress address = isFormatoIP(o_propiedades.DirHost);

                if (address == null)
                {
                    // esperar a que resuelva el DNS
                    if (callback_DnsRsl == null)
                        callback_DnsRsl = new AsyncCallback(this.OnDNS_Resolve);

                    m = "Waiting DNS resolving...";
                    OnEventLogged(m);
                    // OnDNS_Resolve runs on a thread-pool thread when resolution ends.
                    System.Net.Dns.BeginResolve(o_propiedades.DirHost, callback_DnsRsl, s);
                }
                else
                {   // si la direccion es una ip, tratar la conexion directamente
                    // The socket is always IPv4 (InterNetwork), whichever route reaches the
                    // connect.
                    IPEndPoint direccionDestino = new IPEndPoint(address, o_propiedades.Puerto);
                    s = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    WaitTCP_Conect(direccionDestino);
                }


            }
            catch (SocketException er)
            {
                // A synchronous socket error here ends the attempt without a retry.
                s_estado = DESCONECTADO;
                CambiarControlFlujo();
                m = "Error: " + er.Message;
                OnEventLogged(m);
            }
        }

        /// <summary>
        /// Callback DNS
        /// </summary>
        /// <param name="asyn"></param>
        private void OnDNS_Resolve(IAsyncResult asyn)
        {
            // Completes DNS and connects to the first returned address; a failed resolution goes
            // to the retry path.
            try
            {
                IPHostEntry DNSResolve = System.Net.Dns.EndResolve(asyn);
                IPEndPoint direccionDestino = new IPEndPoint(DNSResolve.AddressList[0], o_propiedades.Puerto);
                s = new System.Net.Sockets.Socket(  AddressFamily.InterNetwork,
                                                    SocketType.Stream,
                                                    ProtocolType.Tcp
                                                 );
                this.WaitTCP_Conect( direccionDestino);

                // Logged after BeginConnect has started, so it can appear after messages from the
                // connect callback.
                string m = "Remote Host resolved.";
                OnEventLogged(m);

            }
            catch (SocketException ec)
            {
                string m = "Error: " + ec.Message;

                OnEventLogged(m);
                // Sleeps on this callback thread before trying again.
                fallaEnTCP(false,MS_REINTENTO);

            }

        }

        /// <summary>
        /// Inicia la conexion TCP/IP asincronica
        /// </summary>
        /// <param name="ipDestino"></param>
        private void WaitTCP_Conect(System.Net.IPEndPoint ipDestino)
        {
            if (callback_CntTCP == null)
                callback_CntTCP = new AsyncCallback(this.OnTCPConected);

            try
            {
                // The socket itself is the async state, so the callback completes the attempt on
                // the socket that started it even if s is replaced meanwhile.
                this.s.BeginConnect(ipDestino, callback_CntTCP, this.s);
            }
            catch (SocketException er)
            {
                s_estado = DESCONECTADO;
                CambiarControlFlujo();
                string m = "ERROR: " + er.Message;
                OnEventLogged(m);
            }
        }

        /// <summary>
        /// Callback que verifica Conexion
        /// </summary>
        /// <param name="asyn"></param>
        private void OnTCPConected(IAsyncResult asyn)
        {
            // On success sends the login, sets CONECTADO, raises STATUS lines and starts
            // receiving; errors retry, while a disposed socket just marks the link down.
            try
            {
                Socket socketCnt = (Socket)asyn.AsyncState;
                socketCnt.EndConnect(asyn);

                if (socketCnt.Connected == true)
                {
                    string str = "Connection sucessful!!!";
                    OnEventLogged(str);

                    // The login text is "user,pass,id" ending in "\r", or empty when the saved
                    // index is outside the list.
                    cLogin login= new cLogin();
                    // Enviar Login
                    ASCIIEncoding enc = new System.Text.ASCIIEncoding();
                    byte[] msg = enc.GetBytes(login.loginString);
                    // ASCII encodes one byte per character, so the string length equals the byte
                    // count.
                    int length = login.loginString.Length;
                    if (this.callback_SndTCP == null)
                        callback_SndTCP = new AsyncCallback(this.OnTCPDataTransmited);

                    try
                    {
                        Console.WriteLine(msg.ToString() + "-" + msg.Length + " - " + this.SentBytes);
                        socketCnt.BeginSend(msg, 0, length, 0, this.callback_SndTCP, this.s);
                    }
                    catch (Exception ex) { string m = ex.Message; }
                    // conectado recien despues del login: Run no debe enviar datos antes
                    s_estado = CONECTADO;
                    // Raises STATUS-mode DCD/DSR now that the link is up.
                    CambiarControlFlujo();


                    // Esperar datos de entrada
                    WaitTCP_Rx();
                }
            }
            catch (SocketException er)
            {
                string message = "ERROR: " + er.Message;
                OnEventLogged(message);
                fallaEnTCP(false,MS_REINTENTO);
            }
            catch (ObjectDisposedException ope)
            {
                // The socket was closed during the connect, as when the port closes; there is no
                // retry here.
                s_estado = DESCONECTADO;
                CambiarControlFlujo();
                string m = ope.Message;
            }
        }

        /// <summary>
        /// Reconectar
        /// </summary>
        private void fallaEnTCP(bool usarTimer, int ms)
        {
            // Retries only when recovery is enabled and the port is still open; otherwise marks
            // the link down and lowers STATUS lines.
            if (this.o_propiedades.Recuperar && this.VsPort.IsOpened == true)
            {
                s_estado = REINTENTANDO;
                string mensaje = "Retrying connection...";

                OnEventLogged(mensaje);


                // Every caller in this class passes false, so the retry waits on the calling
                // callback thread rather than using the timer.
                if (usarTimer == true)
                {
                    timerReestablecer.Interval = ms;
                    timerReestablecer.Start();
                }
                else
                {
                    // Blocks the current thread for ms milliseconds; the port is checked again
                    // afterwards because it may have closed while waiting.
                    Thread.Sleep(ms);
                    if (this.VsPort.IsOpened == true) // pudo cerrarse durante la espera
                        this.WaitDNS_Resolve();
                }
            }
            else {
                s_estado = DESCONECTADO;
                CambiarControlFlujo();
            }
        }
        /// <summary>
        /// Escucha datos de Entrada
        /// </summary>
        private void WaitTCP_Rx()
        {
            try
            {
                if (callback_RcvTCP == null)
                    callback_RcvTCP = new AsyncCallback(this.OnTCPDataReceived);

                // Reads up to the 1000-byte buffer size per call.
                this.s.BeginReceive(m_DataBuffer, 0, m_DataBuffer.Length, SocketFlags.None, callback_RcvTCP, this.s);
            }
            catch (SocketException e)
            {
                this.Error = e.Message;
            }

        }

        /// <summary>
        /// Callback que recibe los Datos de Entrada
        /// </summary>
        /// <param name="asyn"></param>
        private void OnTCPDataReceived(IAsyncResult asyn)
        {
            // Copies received bytes into the port, then posts the next receive; zero bytes or a
            // socket error lead to a retry.
            int recdSize = 0;
            try
            {
                Socket socketRx = (Socket)asyn.AsyncState;
                recdSize = socketRx.EndReceive(asyn);

                // A zero-byte completion means the remote side closed the connection.
                if (recdSize == 0)  
                {   // Para trabajar al 100% se debe hacer aca la operacion inversa a la callback de conectar  Asincronico TCP/IP
                    socketRx.Shutdown(SocketShutdown.Send);
                    socketRx.Close();

                    string Mensaje = "Socket closed remotely";
                    OnEventLogged(Mensaje);
                    fallaEnTCP(false, MS_REINTENTO);
                    return;
                }
                else
                {

                    RecvBytes += (ulong)recdSize;

                    // El mensaje llega todo junto
                    byte[] rx = new byte[recdSize];
                    // The copy is needed because the next BeginReceive overwrites m_DataBuffer.
                    for (int i = 0; i < recdSize; i++)
                        rx[i] = m_DataBuffer[i];

                                        
                    // WriteArray may take fewer bytes than given; the rest is kept and written
                    // again, e.g. 300 bytes with 200 written leaves 100. Leaving CONECTADO stops
                    // the loop and discards what remains.
                    while ((rx.Length > 0) && (this.s_estado == CONECTADO))
                    {
                         int cant = VsPort.WriteArray(rx);
                        if (cant <= rx.Length)
                        {
                            byte[] aux = (byte[])rx.Clone();
                            rx = new byte[aux.Length - cant];
                            Array.Copy(aux, cant, rx, 0, aux.Length - cant);
                        }

                    }


                }
               
                // Volver a llamar a Escuchar Puerto
                WaitTCP_Rx();
            }

            catch (SocketException er)
            {
                string m = "ERROR: " + er.Message;
                OnEventLogged(m);
                fallaEnTCP(false,MS_REINTENTO);
                // DESCONECTADO here means fallaEnTCP chose not to reconnect, so the Run loop is
                // stopped as well.
                if (s_estado == DESCONECTADO)
                    isComAbierto = false;
            }
            catch (ObjectDisposedException ope)
            {
                this.Error = ope.Message;
            }
            catch (ArgumentException ax)
            {
                this.Error = ax.Message;
            }
            catch (Exception e)
            {
                this.Error = e.Message;
            }
        }

        /// <summary>
        /// Worker loop for the port's lifetime: resends backed-up data while connected, reads
        /// pending port bytes and sends or stores them, and sleeps 10 ms when nothing is waiting.
        /// </summary>
        private void Run()
        {
            while (this.isComAbierto == true)
            {
                // Stored data is sent again on each pass while connected and the backup still
                // reports data.
                if ((this.s_estado == CONECTADO) && (this.b_backUp.IsEmpty == false))
                {
                    byte[] datosGuardados = this.b_backUp.Buffer;
                    this.s.BeginSend(datosGuardados, 0, datosGuardados.Length, SocketFlags.None, callback_SndTCP, this.s);
                }


                // InCount is the number of bytes the port client has written and that are waiting
                // to be read.
                if (VsPort.InCount != 0)
                {
                    byte[] outBuff = VsPort.ReadArray(VsPort.InCount) as byte[];

                    int datalen = outBuff.Length;
                    // Ensures the send callback exists before the first BeginSend from this
                    // thread.
                    if (this.callback_SndTCP == null)
                        callback_SndTCP = new AsyncCallback(this.OnTCPDataTransmited);

                    if ((this.s_estado == CONECTADO))
                    {
                        // New data is sent directly only when nothing is left in the backup.
                        if(this.b_backUp.IsEmpty == true)
                        {
                            SentBytes += (ulong)datalen;
                            cant_envios++;

                            try
                            {
                                // Send errors thrown at start are swallowed; completion errors
                                // land in Error via OnTCPDataTransmited.
                                this.s.BeginSend(outBuff, 0, datalen, 0, this.callback_SndTCP, this.s);
                            }
                            catch(Exception ex) { 
                                string m = ex.Message; }


                            string LogMsg = ">> " + ByteArrayToString(outBuff, datalen);

                            OnEventLogged(LogMsg);

                        }
                    }

                    // When data backup is enabled, bytes read while not connected are stored in
                    // b_backUp and still counted as sent.
                    if (this.o_propiedades.Datos == true)
                    {
                        // Backup del datos de Salida
                        if (this.s_estado != CONECTADO)
                        {
                            SentBytes += (ulong)datalen;
                            this.b_backUp.Buffer = outBuff;
                            string LogMsg = ">> " + ByteArrayToString(outBuff, datalen);
                            OnEventLogged(LogMsg);

                        }

                    }
                }
                else
                    Thread.Sleep(10);
            }
        }
        /// <summary>
        /// Callback para Enviar informacion por TCP
        /// </summary>
        /// <param name="asyn"></param>
        private void OnTCPDataTransmited(IAsyncResult asyn)
        {
            // Completes an asynchronous send; the byte count is not used further and errors are
            // kept only in Error.
            int sendSize = 0;
            try
            {
                Socket socketTx = (Socket)asyn.AsyncState;

                sendSize = socketTx.EndSend(asyn);
            }
            catch (SocketException er)
            {
                this.Error = er.Message;
            }
            catch (ObjectDisposedException ope)
            {
                this.Error = ope.Message;
            }
            catch (ArgumentException ax)
            {
                this.Error = ax.Message;
            }

        }
        #endregion




        #region METODO DELEGADO para notificar EnvioRecepcion con cConexEventArgs conteniendo un string[]



		/// <summary>
		/// Elemento del delegado
		/// </summary>
		private Conex_EventHandler eventoLog;
		/// <summary>
		/// Evento para la informacion de log
		/// </summary>
		public event Conex_EventHandler OnEventLogging
		{
			// Synchronized add and remove lock on the instance, so subscribers can change from any
			// thread.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				eventoLog += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				eventoLog -= value;
			}
		}

        /// <summary>
        /// Raised on whatever thread calls it, including socket callbacks and the worker thread, so
        /// handlers that touch controls must marshal to the UI thread.
        /// </summary>
        private void OnEventLogged(string m)
		{
			if (eventoLog!=null)
                eventoLog(this,new cConexEventArgs(m));
		}


        #endregion

        #region METODO DELEGADO para notificar EnvioRecepcion con cConexEventArgs conteniendo un string[]

        #region Metodos para el padron esclavo

        /// <summary>
        /// Elemento del delegado
        /// </summary>
        private Conex_EventHandler eventoEstado;
        /// <summary>
        /// Evento para la informacion de estado
        /// </summary>
        public event Conex_EventHandler OnEstadoChanging
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                eventoEstado += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                eventoEstado -= value;
            }
        }


        private void OnEstadoChanged()
        {
            // Fixed field order: port, open state, sent, received, DTR, DSR, DCD, RTS, CTS,
            // connection state, identifier.
            string[] cadena = new string[11];
            cLogin l = new cLogin();

            cadena[0] = Com;
            cadena[1] = (isComAbierto == true) ? OPENED : CLOSED;

            cadena[2] = SentBytes.ToString();
            cadena[3] = RecvBytes.ToString();
            cadena[4] = dtr_estado;
            cadena[5] = dsr_estado;
            cadena[6] = dcd_estado;
            cadena[7] = rts_estado;
            cadena[8] = cts_estado;
            cadena[9] = s_estado;
            cadena[10]= grd_id ;



            // Published only when a handler is subscribed; the snapshot is rebuilt on every tick.
            if (eventoEstado != null)
                eventoEstado(this, new cConexEventArgs(cadena));
        }
        #endregion

        #region Metodos para el padron esclavo

        /// <summary>
        /// Callback  y OnEvent que notifica el Tick del timer Estados
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void timerEstado_Tick(object sender, System.EventArgs e)
        {
            // Runs on the UI thread at the MS_REINTENTO interval while the timer is active.
            OnEstadoChanged();
        }

        #endregion







        private Conex_EventHandler eventoConexion;
        /// <summary>
        /// Tells subscribers whether the virtual port was opened or closed.
        /// </summary>
        public event Conex_EventHandler OnConexionChanging
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                eventoConexion += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                eventoConexion -= value;
            }
        }

        /// <summary>
        /// Raised from VsPort_OnOpenClose before any connection work starts.
        /// </summary>
        private void OnConexionChanged(bool conectado)
        {
            
            if (eventoConexion != null)
                eventoConexion(this, new cConexEventArgs(conectado));
        }

        #endregion

        #region TIMER PARA RECONEXIÓN

        /// <summary>
        /// Makes one reconnect attempt per Start and then stops itself.
        /// </summary>
        private void timerReestablecer_Tick(object sender, System.EventArgs e)
        {
            this.WaitDNS_Resolve();
            timerReestablecer.Stop();
        }
        #endregion
    }
}
