/*
 * Holds a fixed table of four-character string codes, one per named entry, exposed as static
 * fields that callers read directly without creating an instance.
 */
namespace BRITERO
{
    /// <summary>
    /// No instance state exists; every member besides the empty constructor is static.
    /// </summary>
    public class Cooperator
    {
        public Cooperator() { }

        /// <summary>
        /// Fields are static readonly rather than const, so their values are read at run time
        /// instead of being copied into code compiled against them.
        /// </summary>
        public static readonly string ID_BRITERO = "1000";
        
        public static readonly string ID_CYPUK = "1001";
        
        public static readonly string ID_BRARERIO = "1002";
        
        public static readonly string ID_GARNODOR = "1003";
        
        public static readonly string ID_CRESTRON = "1004";
        
        public static readonly string ID_TELVILOR = "1005";
        
        public static readonly string ID_TV_ONE = "1006";
        
        public static readonly string ID_BRATAREN = "1007";
        
        public static readonly string ID_SELRODEX = "1008";
        
        public static readonly string ID_VELVEDOR = "1009";
        
        /// <summary>
        /// The codes continue in hexadecimal digit order, so 100A follows 1009 and 100F is followed
        /// by 1010 below.
        /// </summary>
        public static readonly string ID_BRABELIX = "100A";
        
        public static readonly string ID_NORDAVEL = "100B";
        
        public static readonly string ID_MIVIRIO = "100C";
        
        public static readonly string ID_ELAN = "100D";
        
        public static readonly string ID_VELTARIA = "100E";
        
        public static readonly string ID_CALRITRA = "100F";
        
        public static readonly string ID_OBMEMEX = "1010";
        
        public static readonly string ID_SOLRETO = "1011";
        
        public static readonly string ID_PELRILIN = "1012";
        
        public static readonly string ID_VELROREX = "1013";
        
        public static readonly string ID_SELLATRO = "1014";
        
        public static readonly string ID_A_PELLARIA = "1015";
        
        public static readonly string ID_SELROTIX = "1016";
        
        public static readonly string ID_PRIVORA = "1017";
        
        public static readonly string ID_PRIVERIA = "1018";

        public static readonly string ID_NORBEMEX = "1019";

        /// <summary>
        /// This code sits outside the 1000 to 1019 run used by the other fields, and every value in
        /// the class is distinct.
        /// </summary>
        public static readonly string ID_BRITERO_GENERIC = "5000";
    }
}
