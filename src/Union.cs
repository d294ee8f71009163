/*
 * Records one join between two paths as path and vertex indexes at each end, with flags for
 * direction and for whether it has been walked. A path index of -1 stands for the enclosing
 * contour, as UnionWorker writes it.
 */
namespace WindowsService3
{
    public class Union
    {
        public int PathInicial { get; set; }
        public int PathFinal { get; set; }
        public int PuntoInicial { get; set; }
        public int PuntoFinal { get; set; }
        public bool Invertido { get; set; }
        public bool Recorrida { get; set; }
        public Union(int PathI, int PuntoI, int PathF, int PuntoF, bool Inv)
        {
            PathInicial = PathI;
            PathFinal = PathF;
            PuntoInicial = PuntoI;
            PuntoFinal = PuntoF;
            Invertido = Inv;
            Recorrida = false;

        }

        public Union(int PathI, int PuntoI, int PathF, int PuntoF)
        {
            PathInicial = PathI;
            PathFinal = PathF;
            PuntoInicial = PuntoI;
            PuntoFinal = PuntoF;
            Invertido = false;
            Recorrida = false;
        }
        public Union(Union Original)
        {
            PathInicial = Original.PathInicial;
            PathFinal = Original.PathFinal;
            PuntoInicial = Original.PuntoInicial;
            PuntoFinal = Original.PuntoFinal;
            Invertido = Original.Invertido;
            Recorrida = Original.Recorrida;
        }
        /// <summary>
        /// Four fields: start path, start point, end path, end point. GetSaveString adds Invertido
        /// and Recorrida in the order SetSavedInput parses them.
        /// </summary>
        public string Cadena()
        {
            return PathInicial.ToString() + "," + PuntoInicial.ToString() + "," + PathFinal.ToString() + "," + PuntoFinal.ToString();
        }
        public string GetSaveString()
        {
            return PathInicial.ToString() + "," + PuntoInicial.ToString() + "," + PathFinal.ToString() + "," + PuntoFinal.ToString() + "," + Invertido.ToString() + "," + Recorrida.ToString();
        }
        /// <summary>
        /// Returns a reversed copy marked Invertido, with Recorrida reset to false. The static
        /// overload instead swaps the ends in place and leaves both flags unchanged.
        /// </summary>
        public Union Invertir()
        {
            return new Union(this.PathFinal, this.PuntoFinal, this.PathInicial, this.PuntoInicial, true);
        }
        public static void Invertir(Union union)
        {
            int tmp = union.PathFinal;
            union.PathFinal = union.PathInicial;
            union.PathInicial = tmp;
            tmp = union.PuntoFinal;
            union.PuntoFinal = union.PuntoInicial;
            union.PuntoInicial = tmp;
        }
    }
}
