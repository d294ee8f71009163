/*
 * Links a set of closed, possibly nested paths into one traversal order for one client. Input text
 * gives an origin and parenthesised paths, which become a root contour Path built from the parsed
 * paths. SetInput then runs UnionWorker on a background thread, which greedily adds Union records
 * and recurses into each path's children, while getProgress reports how many paths it has linked.
 * Later calls edit the result by hand (AddLink, RemoveLink, AddPoint) or rebuild it from saved
 * text (SetSavedInput), and the Gateway reads it through getResults and the contour.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Globalization;
namespace WindowsService3
{
    public class Linker
    {
        public Linker(Gateway parent)
        {
            parentGW = parent;
            Caminos = new List<Path>();
            Uniones = new List<Union>();
            Origin = new PuntoXY(0, 0);
            PuntosAgregados = "";
        }
        public List<Path> Caminos { get; set; }
        public Gateway parentGW { get; set; }
        public PuntoXY Origin { get; set; }
        public List<Union> Uniones { get; set; }
        public int CantidadTotalCaminos { get; set; }
        public Path ContornoInicial { get; set; }
        /// <summary>
        /// Written by the worker thread and read by getProgress from the caller's thread, hence
        /// volatile. It counts linked paths at every nesting level.
        /// </summary>
        public volatile int CantidadUnida;
        /// <summary>
        /// Log of manually added points as "route|x|y;" entries, replayed from the second save
        /// section by SetSavedInput.
        /// </summary>
        public string PuntosAgregados { get; set; }
        public void SetOrigin(string OriginSt)
        {
            //: 275.601281147511; 935.886196977086
            string[] Orig = OriginSt.Split(';');
            double x = Convert.ToDouble(Orig[0], CultureInfo.InvariantCulture);
            double y = Convert.ToDouble(Orig[1], CultureInfo.InvariantCulture);
            Origin = new PuntoXY(x, y);
        }
        public void SetScale(double Scale)
        {
            // Requires a loaded contour, since this assignment is outside the try. G-code is
            // regenerated at the current start speed, and any failure there is ignored.
            ContornoInicial.Scale = Scale;
            try
            {
                ContornoInicial.GenerarCodigoG(ContornoInicial.startSpeed);
            }
            catch
            {

            }
        }
        public void SetInput(string LinkerInput)
        {
            // Input is "x,y,..." followed by the paths, and the first two comma fields give the
            // origin. With "NoCargarPaths", the paths already loaded are kept and only the origin
            // and unions are reset, which needs an earlier full load.
            if (!LinkerInput.Contains("NoCargarPaths"))
            {


                Caminos = new List<Path>();
                Uniones = new List<Union>();
                Origin = new PuntoXY(Convert.ToDouble(LinkerInput.Split(',')[0], CultureInfo.InvariantCulture), Convert.ToDouble(LinkerInput.Split(',')[1], CultureInfo.InvariantCulture));
                // Everything before the first '(' is dropped so the regex sees only path groups.
                LinkerInput = LinkerInput.Substring(LinkerInput.IndexOf('('));

                string pattern = @"
                \(                   # Match (
                (
                    [^()]+           # all chars except ()
                    | (?<Level>\()   # or if ( then Level += 1
                    | (?<-Level>\))  # or if ) then Level -= 1
                )+                   # Repeat (to go from inside to outside)
                (?(Level)(?!))       # zero-width negative lookahead assertion
                \)                   # Match )";
                // The balancing groups push on '(' and pop on ')', and the conditional fails while
                // any level is open. Each match is therefore one whole top-level group, including
                // its nested parentheses.
                Regex MyReg = new Regex(pattern, RegexOptions.IgnorePatternWhitespace);
                foreach (Match CaminoString in MyReg.Matches(LinkerInput))
                {
                    // Trim strips every leading and trailing parenthesis, not just one pair, and a
                    // comma is appended before Path parses the text.
                    string cad = CaminoString.Value.Trim(new char[] { '(', ')' }) + ",";
                    Caminos.Add(new Path(parentGW, cad));
                }

                ContornoInicial = new Path(parentGW, Caminos);
                CantidadTotalCaminos = ContornoInicial.GetCount();

                // The origin is appended to the contour's vertices;
                // Gateway.SetLinkerNewOriginPoint later overwrites vertex 0.
                ContornoInicial.PuntoInicialChild = 0;
                ContornoInicial.Vertices.Add(Origin);
            }
            else
            {
                Origin = new PuntoXY(Convert.ToDouble(LinkerInput.Split(',')[0], CultureInfo.InvariantCulture), Convert.ToDouble(LinkerInput.Split(',')[1], CultureInfo.InvariantCulture));

                ContornoInicial.ReiniciarUnionesInternas();
                // The vertex list is replaced so the origin ends up alone at index 0 before
                // relinking.
                ContornoInicial.Vertices = new List<PuntoXY>();
                ContornoInicial.PuntoInicialChild = 0;
                ContornoInicial.Vertices.Add(Origin);

            }
            CantidadUnida = 0;
            // CantidadUnida is zeroed first so progress restarts at 0. The thread is started and
            // not joined, so this method returns at once and the work is followed through
            // getProgress.
            Thread T1 = new Thread(() => UnionWorker(ContornoInicial.Children, Origin, ContornoInicial));
            T1.Start();
        }
        public void SetInputPaths(string LinkerInput)
        {
            if (!LinkerInput.Contains("NoCargarPaths"))
            {
                Caminos = new List<Path>();
                Uniones = new List<Union>();
                Origin = new PuntoXY(Convert.ToDouble(LinkerInput.Split(',')[0], CultureInfo.InvariantCulture), Convert.ToDouble(LinkerInput.Split(',')[1], CultureInfo.InvariantCulture));
                LinkerInput = LinkerInput.Substring(LinkerInput.IndexOf('('));

                string pattern = @"
                \(                   # Match (
                (
                    [^()]+           # all chars except ()
                    | (?<Level>\()   # or if ( then Level += 1
                    | (?<-Level>\))  # or if ) then Level -= 1
                )+                   # Repeat (to go from inside to outside)
                (?(Level)(?!))       # zero-width negative lookahead assertion
                \)                   # Match )";
                Regex MyReg = new Regex(pattern, RegexOptions.IgnorePatternWhitespace);
                foreach (Match CaminoString in MyReg.Matches(LinkerInput))
                {
                    string cad = CaminoString.Value.Trim(new char[] { '(', ')' }) + ",";
                    Caminos.Add(new Path(parentGW, cad));
                }


                ContornoInicial = new Path(parentGW, Caminos);
                CantidadTotalCaminos = ContornoInicial.GetCount();

                ContornoInicial.PuntoInicialChild = 0;
                ContornoInicial.Vertices.Add(Origin);
            }
            else
            {
                Origin = new PuntoXY(Convert.ToDouble(LinkerInput.Split(',')[0], CultureInfo.InvariantCulture), Convert.ToDouble(LinkerInput.Split(',')[1], CultureInfo.InvariantCulture));

                ContornoInicial.ReiniciarUnionesInternas();
                ContornoInicial.Vertices = new List<PuntoXY>();
                ContornoInicial.PuntoInicialChild = 0;
                ContornoInicial.Vertices.Add(Origin);

            }
            // Same parsing as SetInput, but no worker is started, so unions are only added by
            // later calls such as SetSavedInput or AddLink, and progress stays at 0.
            CantidadUnida = 0;
        }
        public bool SetSavedInput(int UsrId, string[] savedInput)
        {
            string PuntosGuardados = savedInput[1].Trim();
            if (PuntosGuardados != "")
            {
                string[] PuntosAAgregar = PuntosGuardados.Split(';');
                foreach (string s in PuntosAAgregar)
                {
                    if (s != "")
                    {
                        string[] SplittedString = s.Split('|');
                        // Points were logged with the culture's ToString, so a ',' decimal
                        // separator is turned into '.' before invariant parsing; e.g. "3,5"
                        // becomes 3.5. AddPoint logs each replayed point again.
                        double x = double.Parse(SplittedString[1].Replace(',', '.'), CultureInfo.InvariantCulture);
                        double y = double.Parse(SplittedString[2].Replace(',', '.'), CultureInfo.InvariantCulture);
                        AddPoint(UsrId, SplittedString[0], x, y);
                    }
                }

            }
            // Unions are cleared after the points are added and before the saved unions are
            // applied.
            ContornoInicial.ReiniciarUnionesInternas();

            string UnionesCad = savedInput[2];

            // This section is not trimmed, so line breaks alone still enter the loop. There, empty
            // pieces are skipped, and the response below is still sent.
            if (UnionesCad != "")
            {
                string[] stringSeparators = new string[] { "|" };
                string[] uniones = UnionesCad.Split(stringSeparators, StringSplitOptions.None);
                foreach (string UnionString in uniones)
                {
                    string unionTrim = UnionString.Trim();
                    if (unionTrim != "")
                    {
                        // Each entry is a route followed by data after the last ':'. For example,
                        // "-1:3:0,1,2,5,False,True" gives route "-1:3:", passed on as "3:", and
                        // Union(0,1,2,5,false) with Recorrida true.
                        string[] Ruta = unionTrim.Split(':');
                        string[] Datos = Ruta[Ruta.Length - 1].Split(',');
                        string[] newRoute = new string[Ruta.Length - 1];
                        for (int j = 0; j < Ruta.Length - 1; j++)
                        {
                            newRoute[j] = Ruta[j];
                        }

                        // A trailing ':' is added when missing, so the route passed on always ends
                        // in ':' after its root segment is cut off below.
                        string CaminoAUnir = String.Join(":", newRoute);
                        if (CaminoAUnir[CaminoAUnir.Length - 1] != ':')
                        {
                            CaminoAUnir += ":";
                        }
                        int pathI = Convert.ToInt32(Datos[0]);
                        int pointI = Convert.ToInt32(Datos[1]);
                        int pathF = Convert.ToInt32(Datos[2]);
                        int pointF = Convert.ToInt32(Datos[3]);
                        bool invertido = Convert.ToBoolean(Datos[4]);
                        bool recorrido = Convert.ToBoolean(Datos[5]);
                        Union newUnion = new Union(pathI, pointI, pathF, pointF, invertido);
                        newUnion.Recorrida = recorrido;
                        ContornoInicial.AddInternalUnion(CaminoAUnir.Substring(CaminoAUnir.IndexOf(':') + 1), newUnion);
                    }
                }
                // Sends the rebuilt result as a response to this client; GetLinkerResults first
                // clears final unions and rejoins internal points.
                parentGW.NewMsg(2, "Response}GetLinkerResults}" + parentGW.GetLinkerResults(UsrId), UsrId);
            }
            return true;
        }
        public void UnionWorker(List<Path> CaminosAUnir, PuntoXY PuntoOrigen, Path Contorno)
        {
            // Distancia of -1 means no candidate yet; all distances are squared.
            double Distancia = -1;
            int CaminoCercano = -1;
            int PuntoCercano = -1;
            List<int> Libres = new List<int>();
            List<int> Usados = new List<int>();

            for (int i = 0; i < CaminosAUnir.Count; i++)
            {
                Path Cam = CaminosAUnir[i];
                for (int j = 0; j < Cam.Vertices.Count; j++)
                {
                    double newDist = p2pDist(PuntoOrigen, Cam.Vertices[j]);
                    // First pass: pick the nearest vertex of any path whose join from the origin
                    // crosses no edge of that path. It is linked from the origin as
                    // Union(-1,-1,path,point).
                    if (Distancia == -1 && TestearUnion(PuntoOrigen, Cam.Vertices[j], Cam))
                    {
                        Distancia = newDist;
                        CaminoCercano = i;
                        PuntoCercano = j;
                    }
                    else
                    {
                        if (newDist < Distancia && TestearUnion(PuntoOrigen, Cam.Vertices[j], Cam))
                        {
                            Distancia = newDist;
                            CaminoCercano = i;
                            PuntoCercano = j;
                        }
                    }
                }
            }
            Contorno.UnionesInternas.Add(new Union(-1, -1, CaminoCercano, PuntoCercano));
            for (int i = 0; i < CaminosAUnir.Count; i++)
            {
                Libres.Add(i);
            }
            Libres.RemoveAll(p => p == CaminoCercano);

            // A path with children gets its vertex nearest to any child as the start of a
            // recursive linking of those children into its own unions. This runs on the same
            // thread before the loop continues.
            int Orig = EncontrarOrigenChildren(CaminosAUnir[CaminoCercano]);
            if ((Orig) != -1)
            {
                CaminosAUnir[CaminoCercano].PuntoInicialChild = Orig;
                UnionWorker(CaminosAUnir[CaminoCercano].Children, CaminosAUnir[CaminoCercano].Vertices[Orig], CaminosAUnir[CaminoCercano]);
            }
            // Counts this path for getProgress; recursive calls add their own paths to the same
            // counter.
            CantidadUnida++;
            Usados.Add(CaminoCercano);

            //Re-buscar sólo en el camino actualmente unido
            //Buscar en cada camino anterior, hasta que salga un punto cercano sin vecinos y válido
            //Si la mínima distancia es mayor a la distancia a un vecino, unir al vecino

            //Loop hasta conectar todos, por cada cual, buscar todos, para-buscar historial, para-buscar origen
            int UltCaminoUnido = CaminoCercano;
            int PuntoUltCaminoUnido = 0;
            // One pass per path still free after the first link; each pass removes the path it
            // links from Libres.
            int Pendientes = Libres.Count;
            for (int i = 0; i < Pendientes; i++)
            {
                //Re buscar sólo adentro del camino, en caso de haberse completado los vecinos de un punto
                Distancia = -1;
                // Search one (DistRe) measures from each vertex of the last linked path to every
                // vertex of every free path. Its winner sets CaminoCercano, the path linked in
                // this pass.
                for (int j = 0; j < CaminosAUnir[UltCaminoUnido].Vertices.Count; j++)
                {
                    PuntoXY vert = CaminosAUnir[UltCaminoUnido].Vertices[j];
                    for (int l = 0; l < Libres.Count; l++)
                    {
                        Path e = CaminosAUnir[Libres[l]];
                        for (int k = 0; k < e.Vertices.Count; k++)
                        {
                            double newDistance = p2pDist(vert, e.Vertices[k]);
                            if (newDistance < Distancia || Distancia == -1)
                            {
                                if (TestearUnion(vert, e.Vertices[k], e))
                                {
                                    Distancia = newDistance;
                                    CaminoCercano = Libres[l];
                                    PuntoCercano = k;
                                    PuntoUltCaminoUnido = j;
                                }
                            }
                        }
                    }
                }
                double DistRe = Distancia;

                //Buscar todo, con caminos ya conectados
                int CaminoOrigen = 0;
                int PuntoOrigen2 = 0;
                int PuntoCercano2 = 0;
                Distancia = -1;
                // Search two (DistTodo) measures from the chosen path's vertices to the other
                // already used paths. The last linked path is skipped because search one already
                // measured from it.
                for (int j = 0; j < CaminosAUnir[CaminoCercano].Vertices.Count; j++)
                {
                    PuntoXY vert = CaminosAUnir[CaminoCercano].Vertices[j];
                    for (int k = 0; k < Usados.Count; k++)
                    {
                        if (Usados[k] != UltCaminoUnido)
                        {
                            Path n = CaminosAUnir[Usados[k]];
                            for (int l = 0; l < n.Vertices.Count; l++)
                            {

                                double newDistance = p2pDist(vert, n.Vertices[l]);
                                if (newDistance < Distancia || Distancia == -1)
                                {
                                    if (TestearUnion(vert, n.Vertices[l], n))
                                    {
                                        Distancia = newDistance;
                                        CaminoOrigen = Usados[k];
                                        PuntoOrigen2 = l;
                                        PuntoCercano2 = j;
                                    }
                                }
                            }
                        }
                    }
                }
                double DistTodo = Distancia;

                //Buscar sólo en el Historial (ya cerradas las uniones internas)
                double newDist = -1;
                int PuntoContornoCercano = -1;
                int PuntoCercano4 = -1;
                // Search three (newDist) measures from the chosen path to the contour's own
                // vertices, and runs only when the contour has more than one vertex.
                if (Contorno.Vertices.Count > 1)
                {
                    for (int j = 0; j < CaminosAUnir[CaminoCercano].Vertices.Count; j++)
                    {
                        PuntoXY vert = CaminosAUnir[CaminoCercano].Vertices[j];
                        for (int k = 0; k < Contorno.Vertices.Count; k++)
                        {
                            double newDistance = p2pDist(vert, Contorno.Vertices[k]);
                            if (newDistance < newDist || newDist == -1)
                            {
                                if (TestearUnion(vert, Contorno.Vertices[k], Contorno))
                                {
                                    newDist = newDistance;
                                    PuntoContornoCercano = k;
                                    PuntoCercano4 = j;
                                }
                            }
                        }
                    }
                }
                //Eliminar casos inválidos
                if (DistTodo != -1 && newDist > DistTodo)
                {
                    // These six checks keep only the smallest of the three distances, treating -1
                    // as no candidate, and a tie leaves both tied values in place. E.g. with
                    // DistRe 25, DistTodo 9 and newDist 16, newDist and DistRe are cleared and
                    // DistTodo wins.
                    newDist = -1;
                }
                if (DistRe != -1 && newDist > DistRe)
                {
                    newDist = -1;
                }
                if (DistRe != -1 && DistTodo > DistRe)
                {
                    DistTodo = -1;
                }
                if (newDist != -1 && DistTodo > newDist)
                {
                    DistTodo = -1;
                }
                if (DistTodo != -1 && DistRe > DistTodo)
                {
                    DistRe = -1;
                }
                if (newDist != -1 && DistRe > newDist)
                {
                    DistRe = -1;
                }

                //De las 3 opciones válidas, la mejor, mejores.
                if (DistTodo != -1)//unir inmediatamente
                {
                    // When several survive, the order of preference is DistTodo, then DistRe, then
                    // the contour. This branch joins the chosen path to an earlier used path
                    // without moving the search base.
                    Contorno.UnionesInternas.Add(new Union(CaminoOrigen, PuntoOrigen2, CaminoCercano, PuntoCercano2));
                }
                else if (DistRe != -1)//cambiar origen de unión
                {
                    Contorno.UnionesInternas.Add(new Union(UltCaminoUnido, PuntoUltCaminoUnido, CaminoCercano, PuntoCercano));
                    // Only this branch moves the search base, so the next search one starts from
                    // the newly linked path.
                    UltCaminoUnido = CaminoCercano;

                }
                else//usar origen inicial
                {
                    // Path -1 marks a join from the contour itself, at its vertex
                    // PuntoContornoCercano.
                    Contorno.UnionesInternas.Add(new Union(-1, PuntoContornoCercano, CaminoCercano, PuntoCercano4));
                }

                Libres.RemoveAll(p => p == CaminoCercano);

                // Same child handling and counting as for the first linked path.
                Orig = EncontrarOrigenChildren(CaminosAUnir[CaminoCercano]);
                if ((Orig) != -1)
                {
                    CaminosAUnir[CaminoCercano].PuntoInicialChild = Orig;
                    UnionWorker(CaminosAUnir[CaminoCercano].Children, CaminosAUnir[CaminoCercano].Vertices[Orig], CaminosAUnir[CaminoCercano]);
                }
                CantidadUnida++;
                Usados.Add(CaminoCercano);
            }

        }
        public bool AddLink(string[] data)
        {
            parentGW.NewMsg(0, "Agregar Union: ");
            parentGW.NewMsg(0, "Origen: " + data[1]);
            parentGW.NewMsg(0, "Origen: " + data[2]);
            string CommonParrents = "";
            string[] Splitted1 = data[1].Split(':');
            string[] Splitted2 = data[2].Split(':');
            // Routes are ':'-separated. The shorter one is put in Splitted1 so depths can be
            // compared in one direction.
            if (Splitted1.Length > Splitted2.Length)
            {
                string[] tmp = Splitted1;
                Splitted1 = Splitted2;
                Splitted2 = tmp;
            }
            // Only paths at the same depth or one level apart can be linked. E.g. "-1:2:0:" and
            // "-1:2:3:" split into four parts each, so Limit is 2 and the common parents are
            // "-1:2:". The entries at index 2 differ, so NuevaBase is "2:".
            if (Splitted2.Length - Splitted1.Length <= 1)
            {

                int Limit = Splitted1.Length - 1;
                if (Splitted2.Length == Splitted1.Length)
                {
                    Limit -= 1;
                }
                parentGW.NewMsg(0, "Limite: " + Limit);
                bool Ok = true;
                for (int i = 0; i < Limit; i++)
                {
                    if (Splitted1[i] != Splitted2[i])
                    {
                        Ok = false;
                    }
                    CommonParrents += Splitted1[i] + ":";
                }
                if (Ok)
                {
                    if (Splitted2.Length == Splitted1.Length)
                    {
                        // Equal entries here at the same depth would join a path to itself, so the
                        // request is refused.
                        if (Splitted2[Limit] == Splitted1[Limit])
                        {
                            return false;
                        }
                    }
                    parentGW.NewMsg(0, "Ok: " + CommonParrents);
                    // The root segment before the first ':' is dropped before the contour records
                    // the new union.
                    string NuevaBase = CommonParrents.Substring(CommonParrents.IndexOf(':') + 1);
                    return ContornoInicial.NuevaUnionManual(NuevaBase, Splitted1, Splitted2);

                }

            }
            return false;

        }
        public int EncontrarOrigenChildren(Path Camino)
        {
            // Returns the index of this path's vertex nearest to any child vertex, or -1 when
            // there are no children. Unlike the linking searches, it does not test crossings.
            int retorno = -1;
            double distance = -1;
            for (int i = 0; i < Camino.Vertices.Count; i++)
            {
                PuntoXY vert = Camino.Vertices[i];
                for (int j = 0; j < Camino.Children.Count; j++)//caminos
                {
                    for (int k = 0; k < Camino.Children[j].Vertices.Count; k++)//vertices
                    {
                        double newDist = p2pDist(vert, Camino.Children[j].Vertices[k]);
                        if (newDist < distance || distance == -1)
                        {
                            retorno = i;
                            distance = newDist;
                        }
                    }
                }
            }
            return retorno;
        }
        public double p2pDist(PuntoXY P1, PuntoXY P2)
        {
            // Squared Euclidean distance, enough for comparisons; (0,0) to (3,4) gives 25.
            return Math.Pow(P2.X - P1.X, 2) + Math.Pow(P2.Y - P1.Y, 2);
        }
        public int getProgress()
        {
            // Integer percent, e.g. 7 of 20 gives 35. A total of zero throws
            // DivideByZeroException.
            return (CantidadUnida * 100) / CantidadTotalCaminos;
        }
        public string getResults()
        {
            return ContornoInicial.PublicarUniones("-1");
        }
        public void RemoveLink(string[] Data)
        {
            string Ruta = Data[1];
            double X = Double.Parse(Data[2], CultureInfo.InvariantCulture);
            double Y = Double.Parse(Data[3], CultureInfo.InvariantCulture);
            // Drops the root segment and a trailing ':', so "-1:2:0:" becomes "2:0".
            string Camino = Ruta.Substring(Ruta.IndexOf(':') + 1);
            if (Camino[Camino.Length - 1] == ':')
            {
                Camino = Camino.Remove(Camino.Length - 1);
            }
            ContornoInicial.RemoveLink(Camino, X, Y);
        }
        public void AddPoint(int UsrId, string Camino, double X, double Y)
        {
            ContornoInicial.AddPoint(UsrId, Camino, Camino.Substring(Camino.IndexOf(':') + 1), X, Y);
            // Logged with the current culture's number format, which is why SetSavedInput converts
            // ',' to '.'.
            PuntosAgregados += String.Join("|", new[] { Camino, X.ToString(), Y.ToString() }) + ';';
        }
        public bool TestearUnion(PuntoXY v, PuntoXY w, Path Camino)
        {
            PuntoXY P1;
            PuntoXY P2;
            PuntoXY Intersecc = new PuntoXY();
            // Tests the segment v-w against each edge of the closed path. An edge sharing an
            // endpoint with v or w is ignored, so meeting at the joined vertex does not count.
            // True means no crossing, and an empty path gives true.
            for (int i = 0; i < Camino.Vertices.Count; i++)
            {
                P1 = Camino.Vertices[i];
                try
                {
                    P2 = Camino.Vertices[i + 1];
                }
                catch
                {
                    // Past the last vertex the indexer throws, and the closing edge back to vertex
                    // 0 is used instead.
                    P2 = Camino.Vertices[0];
                }
                if (!PuntoXY.isEqual(v, P1) && !PuntoXY.isEqual(v, P2) && !PuntoXY.isEqual(w, P1) && !PuntoXY.isEqual(w, P2) && PuntoXY.LineSegementsIntersect(v, w, P1, P2, out Intersecc, false))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
