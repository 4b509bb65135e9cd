using System;

namespace DORRETIX
{
    /// <summary>
    /// Guarda los datos de salida mientras no hay conexion, hasta su tamaño maximo.
    /// </summary>
    public class cBuffer
    {
        private byte[] v_datos;
        private int i_cant = 0;

        public cBuffer(int size)
        {
            this.v_datos = new byte[size];
        }

        /// <summary>
        /// Al asignar agrega lo que entra en el tamaño; al leer devuelve todo lo guardado y lo vacia.
        /// </summary>
        public byte[] Buffer
        {
            get
            {
                byte[] datos = new byte[this.i_cant];
                Array.Copy(this.v_datos, datos, this.i_cant);
                this.i_cant = 0;
                return datos;
            }
            set
            {
                int cant = Math.Min(value.Length, this.v_datos.Length - this.i_cant);
                Array.Copy(value, 0, this.v_datos, this.i_cant, cant);
                this.i_cant += cant;
            }
        }

        public bool IsEmpty
        {
            get { return this.i_cant == 0; }
        }
    }
}
