// STAND-IN: reemplazo plano del control ActiveX del driver de puertos serie virtuales
// (AxVSPortLib). El driver es un dispositivo y no se tiene aqui; este control solo deja correr
// el codigo del redirector. El puerto virtual COMn es un TCP listener en 127.0.0.1, puerto
// base + n (base: variable de entorno VSPORT_PUERTO_BASE, por defecto 40000). Un programa que se
// conecta ahi ha abierto el puerto: lo que escribe es lo que el puerto recibe, y lo que el
// redirector escribe al puerto le vuelve. Los eventos se lanzan en el thread que creo el control.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

namespace AxVSPortLib
{
    public class _IVSPortAxEvents_OnOpenCloseEvent { public bool opened; }
    public class _IVSPortAxEvents_OnBaudRateEvent { public int baudrate; }
    public class _IVSPortAxEvents_OnBreakEvent { public bool bBreak; }
    public class _IVSPortAxEvents_OnDTREvent { public bool dtr; }
    public class _IVSPortAxEvents_OnRTSEvent { public bool rts; }
    public class _IVSPortAxEvents_OnHandflowEvent { public int controlHandShake, flowReplace, xOnLimit, xOffLimit; }
    public class _IVSPortAxEvents_OnLineControlEvent { public int parity, stopBits, wordLength; }
    public class _IVSPortAxEvents_OnTimeoutsEvent
    {
        public int readIntervalTimeout, readTotalTimeoutMultiplier, readTotalTimeoutConstant,
            writeTotalTimeoutMultiplier, writeTotalTimeoutConstant;
    }

    public delegate void _IVSPortAxEvents_OnOpenCloseEventHandler(object sender, _IVSPortAxEvents_OnOpenCloseEvent e);
    public delegate void _IVSPortAxEvents_OnBaudRateEventHandler(object sender, _IVSPortAxEvents_OnBaudRateEvent e);
    public delegate void _IVSPortAxEvents_OnBreakEventHandler(object sender, _IVSPortAxEvents_OnBreakEvent e);
    public delegate void _IVSPortAxEvents_OnDTREventHandler(object sender, _IVSPortAxEvents_OnDTREvent e);
    public delegate void _IVSPortAxEvents_OnRTSEventHandler(object sender, _IVSPortAxEvents_OnRTSEvent e);
    public delegate void _IVSPortAxEvents_OnHandflowEventHandler(object sender, _IVSPortAxEvents_OnHandflowEvent e);
    public delegate void _IVSPortAxEvents_OnLineControlEventHandler(object sender, _IVSPortAxEvents_OnLineControlEvent e);
    public delegate void _IVSPortAxEvents_OnTimeoutsEventHandler(object sender, _IVSPortAxEvents_OnTimeoutsEvent e);

    /// <summary>
    /// Puerto virtual sobre un TCP listener local. Solo OnOpenClose se lanza: las lineas de control,
    /// baudios y timeouts no viajan por TCP.
    /// </summary>
    public class AxVSPortAx : Control, ISupportInitialize
    {
        public event _IVSPortAxEvents_OnOpenCloseEventHandler OnOpenClose;
        public event _IVSPortAxEvents_OnBaudRateEventHandler OnBaudRate;
        public event _IVSPortAxEvents_OnBreakEventHandler OnBreak;
        public event _IVSPortAxEvents_OnDTREventHandler OnDTR;
        public event _IVSPortAxEvents_OnRTSEventHandler OnRTS;
        public event _IVSPortAxEvents_OnHandflowEventHandler OnHandflow;
        public event _IVSPortAxEvents_OnLineControlEventHandler OnLineControl;
        public event _IVSPortAxEvents_OnTimeoutsEventHandler OnTimeouts;
        public event EventHandler OnRING;

        private readonly SynchronizationContext contexto;
        private readonly Queue<byte> entrada = new Queue<byte>();
        private TcpListener listener;
        private volatile TcpClient cliente;

        public AxVSPortAx()
        {
            this.contexto = new WindowsFormsSynchronizationContext();
        }

        public void BeginInit() { }
        public void EndInit() { }

        public bool IsCreated
        {
            get { return this.listener != null; }
        }

        public bool IsOpened
        {
            get { return this.cliente != null; }
        }

        /// <summary>
        /// Bytes que el programa escribio al puerto y aun no se leyeron.
        /// </summary>
        public int InCount
        {
            get { lock (this.entrada) return this.entrada.Count; }
        }

        public bool CreatePort(string com)
        {
            string valor = Environment.GetEnvironmentVariable("VSPORT_PUERTO_BASE");
            int puertoBase = string.IsNullOrEmpty(valor) ? 40000 : int.Parse(valor);
            TcpListener l = new TcpListener(IPAddress.Loopback, puertoBase + int.Parse(com.Substring(3)));
            try
            {
                l.Start();
            }
            catch (SocketException)
            {
                return false;
            }
            this.listener = l;
            Thread t = new Thread(this.Aceptar);
            t.IsBackground = true;
            t.Start(l);
            return true;
        }

        /// <summary>
        /// Otro proceso que tenga el puerto no se comparte por TCP: no se puede adjuntar.
        /// </summary>
        public bool Attach(string com)
        {
            return false;
        }

        /// <summary>
        /// Como el driver, rechaza borrar un puerto que un programa tiene abierto.
        /// </summary>
        public bool Delete()
        {
            if (this.IsOpened || this.listener == null)
                return false;
            this.listener.Stop();
            this.listener = null;
            return true;
        }

        // DCD, DSR y el control de baudios no viajan por TCP
        public void SetDCD(bool on) { }
        public void SetDSR(bool on) { }
        public void SetStrictBaudrate(bool on) { }

        public object ReadArray(int cant)
        {
            lock (this.entrada)
            {
                byte[] datos = new byte[Math.Min(cant, this.entrada.Count)];
                for (int i = 0; i < datos.Length; i++)
                    datos[i] = this.entrada.Dequeue();
                return datos;
            }
        }

        /// <summary>
        /// Envia al programa que abrio el puerto; devuelve los bytes enviados.
        /// </summary>
        public int WriteArray(byte[] datos)
        {
            TcpClient c = this.cliente;
            try
            {
                c.GetStream().Write(datos, 0, datos.Length);
                return datos.Length;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        private void Aceptar(object o)
        {
            TcpListener l = (TcpListener)o;
            try
            {
                while (true)
                {
                    TcpClient c = l.AcceptTcpClient();
                    // un puerto serie se abre por un solo programa a la vez
                    if (this.cliente != null)
                    {
                        c.Close();
                        continue;
                    }
                    this.cliente = c;
                    this.Lanzar(true);
                    Thread t = new Thread(this.Leer);
                    t.IsBackground = true;
                    t.Start(c);
                }
            }
            catch (SocketException)
            {
                // listener detenido por Delete
            }
        }

        private void Leer(object o)
        {
            TcpClient c = (TcpClient)o;
            byte[] buf = new byte[1024];
            try
            {
                int n;
                while ((n = c.GetStream().Read(buf, 0, buf.Length)) > 0)
                    lock (this.entrada)
                        for (int i = 0; i < n; i++)
                            this.entrada.Enqueue(buf[i]);
            }
            catch (Exception)
            {
            }
            c.Close();
            lock (this.entrada)
                this.entrada.Clear();
            this.cliente = null;
            this.Lanzar(false);
        }

        private void Lanzar(bool abierto)
        {
            _IVSPortAxEvents_OnOpenCloseEvent e = new _IVSPortAxEvents_OnOpenCloseEvent();
            e.opened = abierto;
            this.contexto.Post(delegate
            {
                if (this.OnOpenClose != null)
                    this.OnOpenClose(this, e);
            }, null);
        }
    }
}
