/*
 * Event argument types and delegates carry data between the connections, the configuration form
 * and the tray controller. They cover connection messages, status rows and link state;
 * configuration edits with a change code; and an on/off set for 256 port indexes. Each args object
 * only holds values, and the handler picks which of them to read.
 */
using System;

namespace DORRETIX
{

    /// <summary>
    /// Eventargs del cambio de estado de un COM
    /// </summary>
    public class cConexEventArgs : EventArgs
    {
        private string mensaje;
        private ushort comPort;
        private string[] v_state;
        private bool b_conectado;

        /// <summary>
        /// Each constructor fills one field only, so the others, COM included, stay null, 0 or
        /// false unless set through their properties.
        /// </summary>
        public cConexEventArgs(string mensaje)
        {
            this.Mensaje = mensaje;
        }

        /// <summary>
        /// Fila de estado del COM: puerto, abierto, enviados, recibidos, DTR, DSR, DCD, RTS, CTS,
        /// estado y GRD.
        /// </summary>
        public cConexEventArgs(string[] state)
        {
            this.State = state;
        }

        public cConexEventArgs(bool conectado)
        {
            this.Conectado = conectado;
        }

        public string Mensaje
        {
            get { return this.mensaje; }
            set { this.mensaje = value; }
        }

        public string[] State
        {
            get { return this.v_state; }
            set { this.v_state = value; }
        }

        public ushort COM
        {
            get { return this.comPort; }
            set { this.comPort = value; }
        }

        public bool Conectado
        {
            get { return this.b_conectado; }
            set { this.b_conectado = value; }
        }
      }
    public delegate void Conex_EventHandler(cConexion sender, cConexEventArgs e);
    

    public class cConfEventArgs : EventArgs
    {
        private cPropiedades i_prop;
        private cPropiedadesMW i_mw;
        private short c;

        public cPropiedades Propiedades
        {
            get { return this.i_prop; }
            set { this.i_prop = value; }
        }

        public cPropiedadesMW PropiedadesMW
        {
            get { return this.i_mw; }
            set { this.i_mw = value; }
        }

        /// <summary>
        /// Change code passed to cPropiedades.CambiarPropiedad, where 1 to 7 select the field to
        /// copy and any other value changes nothing.
        /// </summary>
        public short Cambio
        {
            get { return this.c; }
            set { this.c = value; }
        }

    }
    public delegate void Conf_EventHandler(object sender, cConfEventArgs e);


    /// <summary>
    /// Eventargs del cambio de estado de un COM
    /// </summary>
    public class cComsEventArgs : EventArgs
    {
        /// <summary>
        /// One flag per index 0 to 255, all false at start, and index i stands for COM(i+1) in
        /// cPrincipal; an index above 255 throws IndexOutOfRangeException.
        /// </summary>
        private bool[] v_com = new bool[256];
        private bool b_estado;

        public bool Estado
        {
            get { return this.b_estado; }
            set { this.b_estado = value; }
        }

        public bool ComState(ushort i_com)
        {
            return this.v_com[i_com];
        }

        /// <summary>
        /// A flag can only be raised here, so a port never activated reads as off.
        /// </summary>
        public void ActivateCOM(ushort i_com)
        {
            this.v_com[i_com] = true;
        }
    }
    public delegate void COMs_EventHandler(object sender, cComsEventArgs e);

}
