/*
 * Holds the settings of one virtual port and saves and loads them through ISerializable, with a
 * fixed name for each field, so the stored layout follows those names. cPrincipal keeps 256 of
 * these, fills missing ones with the numbered constructor, and edits one field at a time through
 * CambiarPropiedad using the change code of a configuration event. CONTROL_FLUJO gives the values
 * used for DCD and DSR.
 */
using System;
using System.Runtime.Serialization;

namespace DORRETIX
{
	[Serializable]
	public class cPropiedades : ISerializable
	{
        private string s_com;
        private string s_dirHost;
        private ushort i_puerto;
        private bool b_recuperar;
        private short i_DSR;
        private short i_DCD;
        private bool b_datos;
        private bool b_habilitado;
        private bool b_strictBaud;

        /// <summary>
        /// Leaves strings null, numbers zero and flags false; in cPrincipal it only carries host
        /// and port into CambiarPropiedad.
        /// </summary>
        public cPropiedades()
        {
        }

        public cPropiedades(ushort com)
        {
            // Takes the zero-based index, so 0 gives "COM1" and 255 gives "COM256". The new port
            // starts disabled, pointing at the local host on port 42000, with DCD and DSR ON.
            this.Com = "COM" + Convert.ToString(com+1, 10);
            this.Habilitado = false;
            this.DirHost = "127.0.0.1";
            this.Puerto = 42000;
            this.DCD = CONTROL_FLUJO.ON;
            this.DSR = CONTROL_FLUJO.ON;
            this.Recuperar = false;
            this.Datos = true;
            this.StrictBaudRate = true;
        }

        public cPropiedades(SerializationInfo info, StreamingContext ctxt)
        {
            // The formatter calls this on read. Each Get call throws SerializationException if its
            // name is absent, so a record lacking any of these nine names fails, and
            // DeserializeNow stops at that record.
            s_com = info.GetString("s_com");
            s_dirHost = info.GetString("s_dirHost");
            i_puerto = info.GetUInt16("i_puerto");
            b_recuperar = info.GetBoolean("b_recuperar");
            i_DSR = info.GetInt16("i_DSR");
            i_DCD = info.GetInt16("i_DCD");
            b_datos = info.GetBoolean("b_datos");
            b_habilitado = info.GetBoolean("b_habilitado");
            b_strictBaud = info.GetBoolean("b_strictBaud");
        }

        // ISerializable
        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // These names must match the ones read by the serialization constructor; renaming one
            // would break reading files already saved.
            info.AddValue("s_com", this.s_com); 
            info.AddValue("s_dirHost", this.s_dirHost); 
            info.AddValue("i_puerto", this.i_puerto); 
            info.AddValue("b_recuperar", this.b_recuperar); 
            info.AddValue("i_DSR", this.i_DSR);
            info.AddValue("i_DCD", this.i_DCD);
            info.AddValue("b_datos", this.b_datos);
            info.AddValue("b_habilitado", this.b_habilitado);
            info.AddValue("b_strictBaud", this.b_strictBaud);
        }


        public string Com
		{
			get { return this.s_com; }
			set { this.s_com = value; }
		}

        public ushort Puerto
		{
			get { return this.i_puerto; }
			set { this.i_puerto = value; }
		}

        public string DirHost
        {
            get { return this.s_dirHost; }
            set { this.s_dirHost = value; }
        }

        public bool Recuperar
		{
			get { return this.b_recuperar; }
			set { this.b_recuperar = value; }
		}

        public short DCD
        {
            get { return this.i_DCD; }
            set { this.i_DCD = value; }
        }

        public short DSR
        {
            get { return this.i_DSR; }
            set { this.i_DSR = value; }
        }

        public bool Datos
        {
            get { return this.b_datos; }
            set { this.b_datos = value; }
        }

        public bool Habilitado
        {
            get { return this.b_habilitado; }
            set { this.b_habilitado = value; }
        }

        public bool StrictBaudRate
        {
            get { return this.b_strictBaud; }
            set { this.b_strictBaud = value; }
        }

        public void CambiarPropiedad(short i, cPropiedades p)
        {
            // Codes 1 to 7 select DirHost, Puerto, Recuperar, DCD, DSR, Datos and StrictBaudRate
            // in that order; for example, 4 copies only p.DCD. Com and Habilitado are never
            // changed here, and any other code does nothing.
            switch (i)
            {
                case 1:
                    this.DirHost = p.DirHost;
                    break;
                
                case 2:
                    this.Puerto = p.Puerto;
                    break;

                case 3:
                    this.Recuperar = p.Recuperar;
                    break;

                case 4:
                    this.DCD = p.DCD;
                    break;

                case 5:
                    this.DSR = p.DSR;
                    break;

                case 6:
                    this.Datos = p.Datos;
                    break;
                
                case 7:
                    this.StrictBaudRate = p.StrictBaudRate;
                    break;
            }
        }
	}

    /// <summary>
    /// Valores de cPropiedades.DCD y DSR: la linea encendida, apagada, o segun el estado de la
    /// conexion con el MW.
    /// </summary>
    public class CONTROL_FLUJO
    {
        /// <summary>
        /// Stored as short in DCD and DSR; the numbered cPropiedades constructor sets both to ON.
        /// </summary>
        public const short ON = 0;
        public const short OFF = 1;
        public const short STATUS = 2;
    }
}
