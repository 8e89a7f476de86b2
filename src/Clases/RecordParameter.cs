/*
 * Holds one query parameter as plain data. clsGeneralReader uses only Nombre and Valor from it,
 * binding Valor under Nombre when the query text names it.
 */
namespace ORM.Clases
{
    /// <summary>
    /// Parámetro de una consulta (fila de OPT_PARAMETROS).
    /// </summary>
    public class RecordParameter
    {
        public string Nombre { get; set; }
        public string Tipo { get; set; }
        /// <summary>
        /// The value is always a string. ExecuteQuery binds it as is, and for PostgreSQL it marks
        /// the type Unknown so the server infers it.
        /// </summary>
        public string Valor { get; set; }
        public string Descripcion { get; set; }
        public bool Enabled { get; set; }
        public string Titulo { get; set; }
        public string MensajeError { get; set; }
        public string TipoMascara { get; set; }
        public string Mascara { get; set; }
        public string MarcadorPos { get; set; }
        public string MascOpciones { get; set; }
        public int QueryLista { get; set; }
        public string ItemsLista { get; set; }
        public string VarSustitucion { get; set; }
        public string Obligatorio { get; set; }
    }
}
