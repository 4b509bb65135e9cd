/*
 * Holds the MW host, port, user and password and saves them to MW.cfg through ISerializable, with
 * a fixed name for each field. cPrincipal uses the no-argument constructor when the file is
 * missing or before a read replaces the object.
 */
using System;
using System.Runtime.Serialization;

namespace DORRETIX
{
	[Serializable]
	public class cPropiedadesMW : ISerializable
	{
        private string s_dirHost;
        private ushort i_puerto;
        private string s_usuario;
        private string s_contrasena;

        public cPropiedadesMW()
        {
            this.DirHost = "127.0.0.1";
            // Port 1000 differs from the 42000 default of each cPropiedades, but cPrincipal copies
            // this host and port over every port entry at start.
            this.Puerto = 1000;
            this.Usuario = "";
            this.Contrasena = "";
        }

        public cPropiedadesMW(string IP, ushort puerto, string usuario, string contrasena)
        {
            this.DirHost = IP;
            this.Puerto = puerto;
            this.Usuario = usuario;
            this.Contrasena = contrasena;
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

        public string Usuario
        {
            get { return this.s_usuario; }
            set { this.s_usuario = value; }
        }

        public string Contrasena
        {
            get { return this.s_contrasena; }
            set { this.s_contrasena = value; }
        }

        public cPropiedadesMW(SerializationInfo info, StreamingContext ctxt)
        {
            // Reads the four names written by GetObjectData; a missing one raises
            // SerializationException, and cPrincipal then keeps the default object it already
            // holds.
            s_dirHost = info.GetString("s_dirHost");
            i_puerto = info.GetUInt16("i_puerto");
            s_usuario = info.GetString("s_usuario");
            s_contrasena = info.GetString("s_contrasena");
        }

        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("s_dirHost", this.s_dirHost); 
            info.AddValue("i_puerto", this.i_puerto); 
            info.AddValue("s_usuario", this.s_usuario); 
            info.AddValue("s_contrasena", this.s_contrasena); 
        }

    }
}
