/*
 * Models a tree of closed outlines: each Path holds its vertices, nested child paths, and links
 * (Union) that join a point on this path or on one child to a point on another child, with -1
 * standing for this path itself. Colon-separated address strings such as "0:2" are resolved by
 * recursing one child index per level. Before a route is built, BorrarUnionesFinalesAcumuladas
 * creates the accumulated hop lists; UnirPuntosInternos then orders the links into a walk and
 * flattens it into PuntosInternosUnidos, which the time estimates and GenerarCodigoG read.
 * AddPoint and the link editors keep the vertex indexes stored in links consistent as outlines
 * change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace WindowsService3
{
    public class Path
    {
        public Path parent { get; set; } //Path madre
        public List<Path> Children { get; set; } //Paths que parten de este path
        public List<PuntoXY> Vertices { get; set; } //Puntos que forman el path
        public Gateway parentGW { get; set; }
        /// <summary>
        /// Index into Vertices where the route starts; a link stored as (-1,-1) begins here instead
        /// of carrying its own point, and the time estimates and G-code measure from this vertex.
        /// </summary>
        public int PuntoInicialChild { get; set; }
        /// <summary>
        /// Links owned by this level: PathInicial and PathFinal index Children, or are -1 for this
        /// path's own Vertices; PuntoInicial and PuntoFinal index the vertices of those paths.
        /// </summary>
        public List<Union> UnionesInternas { get; set; }
        /// <summary>
        /// Hop sequence from the last GenerarUnionesFinales call, rebuilt on every
        /// UnirPuntosInternos pass.
        /// </summary>
        public List<Union> UnionesFinales { get; set; }
        /// <summary>
        /// No constructor creates this list, so BorrarUnionesFinalesAcumuladas must run before
        /// GenerarUnionesFinales appends to it.
        /// </summary>
        public List<Union> UnionesFinalesAcumuladas { get; set; }
        public List<PuntoXY> PuntosInternosUnidos { get; set; } //Coordenadas unidas del path para usar en GCODE
        public string CodigoGGenerado { get; set; }
        public double Scale //Factor de escala del dibujo 
        {
            get;
            set;
        }
        public double startSpeed { get; set; }
        public int NumeroDeCaminoEnSVG { get; set; }

        /*Constructor con un path padre como parametro + recibe la cadena que se procesara */
        public Path(Gateway parent, String CadenaEntrada, Path parentPath)
        {
            // Children found while parsing receive this path as parent and share the same gateway.
            this.parent = parentPath;
            parentGW = parent;
            Children = new List<Path>();
            Vertices = new List<PuntoXY>();
            UnionesInternas = new List<Union>();
            parsePath(CadenaEntrada);
            PuntoInicialChild = 0;
            Scale = 1;
            startSpeed = 350;
        }

        /*Constructor sin path base */
        public Path(Gateway parent, String CadenaEntrada)
        {
            // Same as the constructor above except that parent is left null.
            parentGW = parent;
            Children = new List<Path>();
            Vertices = new List<PuntoXY>();
            UnionesInternas = new List<Union>();
            parsePath(CadenaEntrada);
            PuntoInicialChild = 0;
            Scale = 1;
            startSpeed = 350;
        }

        /*Constructor Hijos */
        public Path(Gateway parent, List<Path> Children)
        {
            parentGW = parent;
            // The list is stored as given, so later changes made through either reference are
            // shared.
            this.Children = Children;
            this.Vertices = new List<PuntoXY>();
            this.UnionesInternas = new List<Union>();
            this.PuntoInicialChild = 0;
            Scale = 1;
            startSpeed = 350;
        }

        /*Constructor Vertices*/
        public Path(Gateway parent, List<PuntoXY> Vertices)
        {
            parentGW = parent;
            this.Children = new List<Path>();
            this.Vertices = Vertices;
            this.UnionesInternas = new List<Union>();
            PuntoInicialChild = 0;
            Scale = 1;
            startSpeed = 350;
        }

        public void ReiniciarUnionesInternas()
        {
            // Clears the links at every level below as well; PuntoInicialChild is left as it is.
            UnionesInternas = new List<Union>();
            for (int i = 0; i < Children.Count; i++)
            {
                Children[i].ReiniciarUnionesInternas();
            }

        }

        public void AddChildPath(string Direccion, Path NuevoCamino)
        {
            // Each leading segment picks a child and is stripped before recursing; the final
            // segment is never read, so "3" adds to this path and "0:3" adds to Children[0].
            String[] direccionesDesarmadas = Direccion.Split(new char[] { ':' });
            if (direccionesDesarmadas.Length > 1)
            {
                Children[Convert.ToInt32(direccionesDesarmadas[0])].AddChildPath(Direccion.Substring(Direccion.IndexOf(':') + 1), NuevoCamino);
            }
            else
            {
                Children.Add(NuevoCamino);
            }
        }

        public void AddInternalUnion(String Direccion, Union union)
        {
            // Same addressing as AddChildPath: the last segment is ignored and the union goes to
            // the path reached by the segments before it.
            String[] direccionesDesarmadas = Direccion.Split(new char[] { ':' });
            if (direccionesDesarmadas.Length > 1)
            {
                Children[Convert.ToInt32(direccionesDesarmadas[0])].AddInternalUnion(Direccion.Substring(Direccion.IndexOf(':') + 1), union);
            }
            else
            {
                UnionesInternas.Add(union);
            }
        }
        
        /* Procesador de cadenas al interior de un Path */
        public void parsePath(String CadenaEntrada)
        {
            //Se separan las coordenadas de los vertices de los caminos hijos
            int IndiceInicialHijos = CadenaEntrada.IndexOf('[');
            // Expects coordinates, one separator character, then a bracketed child list; the
            // character just before '[' is dropped, and input without '[' makes IndexOf return -1,
            // so Substring throws.
            String CoordenadasVertices = CadenaEntrada.Substring(0, IndiceInicialHijos - 1);
            String CoordenadasHijos = CadenaEntrada.Substring(IndiceInicialHijos).Trim(new char[] { '[', ']' });

            //Se guardan los vertices
            String[] Coordenadas = CoordenadasVertices.Split(new char[] { ',' });
            // Coordinates are read as x,y pairs in invariant culture, with dot decimals; an odd
            // count makes Coordenadas[i + 1] go out of range.
            for (int i = 0; i < Coordenadas.Length; i += 2)
            {
                PuntoXY p = new PuntoXY(double.Parse(Coordenadas[i], System.Globalization.CultureInfo.InvariantCulture), double.Parse(Coordenadas[i + 1], System.Globalization.CultureInfo.InvariantCulture));
                Vertices.Add(p);
            }

            //Se guardan los hijos
            Regex pathPattern = new Regex(@"
                \(                    # Match (
                (
                    [^()]+            # all chars except ()
                    | (?<Level>\()    # or if ( then Level += 1
                    | (?<-Level>\))   # or if ) then Level -= 1
                )+                    # Repeat (to go from inside to outside)
                (?(Level)(?!))        # zero-width negative lookahead assertion
                \)                    # Match )", RegexOptions.IgnorePatternWhitespace);

            // The balancing-group pattern matches each top-level parenthesised child with its
            // nested parentheses kept inside the match, and each match builds one child through
            // the recursive constructor.
            foreach (Match regexResult in pathPattern.Matches(CoordenadasHijos))
            {
                String cadenaHijo = regexResult.Value.Trim(new char[] { ')', '(' }) + ",";
                Children.Add(new Path(this.parentGW, cadenaHijo, this));
            }
        }

        /* Retorna el tiempo que demoraría el camino sin considerar las uniones internas */
        public int GetTimeCostFromPath(double StartSpeed, double Scale)
        {
            // Sums leg lengths from the start vertex through PuntosInternosUnidos and divides each
            // by StartSpeed/60, so a speed per minute yields seconds: a total of 700 at speed 350
            // gives 700 / 5.833 = 120. Needs UnirPuntosInternos to have filled
            // PuntosInternosUnidos; Convert.ToInt32 rounds halves to even.
            double tiempo = 0;
            PuntoXY puntoInicial = Vertices[PuntoInicialChild];
            for (int i = 0; i < PuntosInternosUnidos.Count; i++)
            {
                tiempo += PuntosInternosUnidos[i].DistanciaA(puntoInicial, Scale) / (StartSpeed / 60);
                puntoInicial = PuntosInternosUnidos[i];
            }
            return Convert.ToInt32(tiempo);
        }

        /// <summary>
        /// Remaining seconds starting 30 points before the given step, the first leg from the point
        /// before that one; indexes that fall outside the list are swallowed by the empty catch, so
        /// early steps just count from the start.
        /// </summary>
        public int GetETAFromPath(int Step, double Speed, double Scale) {
            double tiempo = 0;
            // Worked example: Step 40 starts from point 9 and sums legs from index 10 on; Step 5
            // starts at the start vertex, and indexes -25 to -1 throw and are skipped until index
            // 0.
            PuntoXY puntoInicial = PuntosInternosUnidos.ElementAtOrDefault(Step - 31) ?? Vertices[PuntoInicialChild];
            for (int i = (Step - 30); i < PuntosInternosUnidos.Count; i++)
            {
                try
                {
                    tiempo += PuntosInternosUnidos[i].DistanciaA(puntoInicial, Scale) / (Speed / 60);
                    puntoInicial = PuntosInternosUnidos[i];
                }
                catch { }
            }
            return Convert.ToInt32(tiempo);
        }

        /* METODOS PARA CALCULO DE UNIONES LOCALES*/
        public void PrintUniones()
        {
            // Prints this level's links and, through them, the links of each child they reach.
            PrintUniones(UnionesInternas, true);
        }

        /// <summary>
        /// Despite the name this only recurses into the children that the links end in and sends
        /// nothing itself; the two-argument overload is the one that emits each link.
        /// </summary>
        public void PrintUniones(List<Union> Uniones)
        {
            for (int i = 0; i < Uniones.Count; i++)
            {
                Children[Uniones[i].PathFinal].PrintUniones();
            }
        }

        public void PrintUniones(List<Union> Uniones, bool Recurrent)
        {
            for (int i = 0; i < Uniones.Count; i++)
            {
                // Message type 0 carries the text from Union.Cadena; a child that no link reaches
                // is never visited, and one reached twice is printed twice.
                parentGW.NewMsg(0, Uniones[i].Cadena());
                if (Recurrent)
                {
                    Children[Uniones[i].PathFinal].PrintUniones();
                }
            }
        }

        /// <summary>
        /// Writes one entry per link as Prefijo:index:x1,y1,x2,y2; with both ends resolved to
        /// coordinates, then repeats for each child with its index appended, so with prefix "0" the
        /// first link of child 1 appears as "0:1:0:...".
        /// </summary>
        public String PublicarUniones(String Prefijo)
        {
            String cadena = "";
            PuntoXY puntoinicial;
            for (int i = 0; i < UnionesInternas.Count; i++)
            {
                if (UnionesInternas[i].PathInicial != -1)
                {
                    puntoinicial = Children[UnionesInternas[i].PathInicial].Vertices[UnionesInternas[i].PuntoInicial];
                }
                else if (UnionesInternas[i].PuntoInicial == -1)
                {
                    puntoinicial = Vertices[PuntoInicialChild];
                }
                else
                {
                    puntoinicial = Vertices[UnionesInternas[i].PuntoInicial];
                }

                PuntoXY puntofinal = Children[UnionesInternas[i].PathFinal].Vertices[UnionesInternas[i].PuntoFinal];
                cadena += Prefijo + ":" + i + ":" + puntoinicial.X.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," + puntoinicial.Y.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," + puntofinal.X.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," + puntofinal.Y.ToString(System.Globalization.CultureInfo.InvariantCulture) + ";";
            }
            for (int i = 0; i < Children.Count; i++)
            {
                cadena += Children[i].PublicarUniones(Prefijo + ":" + i);
            }
            return cadena;
        }

        /// <summary>
        /// Serialises links depth first, each followed by '|', and each child's whole string
        /// followed by another '|', so a child with nothing to save still adds a lone '|'.
        /// </summary>
        public String ObtenerCadenaGuardado(String Prefijo)
        {
            String cadena = "";
            for (int i = 0; i < UnionesInternas.Count; i++)
            {
                int OriginalValue = UnionesInternas[i].PuntoInicial; //Guardando para función reversible dado que se alter el valor
                if (UnionesInternas[i].PathInicial == -1 && UnionesInternas[i].PuntoInicial == -1)
                {
                    UnionesInternas[i].PuntoInicial = PuntoInicialChild;
                }
                cadena += Prefijo + ":" + UnionesInternas[i].GetSaveString() + "|";
                UnionesInternas[i].PuntoInicial = OriginalValue; //Restituyendo valores modificados
            }

            for (int i = 0; i < Children.Count; i++)
            {
                cadena += Children[i].ObtenerCadenaGuardado(Prefijo + ":" + i) + "|";
            }
            return cadena;
        }

        /// <summary>
        /// Counts every descendant path but not this one; ContarCaminosAnidados gives the same
        /// total.
        /// </summary>
        public int GetCount()
        {
            int cantidad = Children.Count;
            for (int i = 0; i < Children.Count; i++)
            {
                cantidad += Children[i].GetCount();
            }
            return cantidad;
        }

        /* Inicio Calculo y solo cálculo de Uniones Locales*/
        public List<PuntoXY> UnirPuntosInternos(int NumeroEntrada)
        {
            // Builds the route in three stages: order the links leaving each reached child as its
            // outline is walked from the entry point, turn that order into hops with
            // GenerarUnionesFinales, then trace each child's vertices between entry and exit while
            // splicing in the routes of its own children. Any exception ends the work, and the
            // points gathered so far are returned.
            PuntosInternosUnidos = new List<PuntoXY>();
            try
            {
                // With no children the result stays empty.
                if (Children.Count != 0)
                {
                    int OrigenUnionActual = -1;
                    // Sorting puts links from this path's own vertices (PathInicial -1) first and
                    // the start link (-1,-1) first of all, so NumeroEntrada 0 selects it; the
                    // recursive calls below pass other indexes to enter a child from a different
                    // link.
                    List<Union> OrdenadasTemp = UnionesInternas.OrderBy(o => o.PathInicial).ThenBy(o => o.PuntoInicial).ToList();

                    List<Union> OrdenIntermedio = new List<Union>();



                    /* Para camino 1 */
                    OrdenIntermedio.Add(OrdenadasTemp[NumeroEntrada]);
                    OrigenUnionActual = OrdenadasTemp[NumeroEntrada].PathFinal;
                    int PuntoOrigenActual = OrdenadasTemp[NumeroEntrada].PuntoFinal;
                    OrdenadasTemp.RemoveAt(NumeroEntrada);


                    //Mientras estas variables se mantengan donde estan, puedo operar localmente para el camino de entrada
                    int cantEnCaminoActual = OrdenadasTemp.Where(o => o.PathInicial == OrigenUnionActual).ToList().Count;

                    int IndicePorPunto;
                    int ind;
                    int salirAenCaminoActual;
                    for (salirAenCaminoActual = 0; salirAenCaminoActual < cantEnCaminoActual; salirAenCaminoActual++)
                    {
                        // A link leaving the entered child at or after the entry point is taken
                        // first, the lowest such point because the list is sorted; when none
                        // remains the search wraps to the lowest remaining point. Example:
                        // entering at point 3 with exits at points 1 and 5 orders them 5, then 1.
                        IndicePorPunto = OrdenadasTemp.FindIndex(o => o.PathInicial == OrigenUnionActual && !(o.PuntoInicial < PuntoOrigenActual));
                        if (IndicePorPunto != -1)
                        {
                            OrdenIntermedio.Add(OrdenadasTemp[IndicePorPunto]);
                            OrdenadasTemp.RemoveAt(IndicePorPunto);
                        }
                        else
                        {
                            IndicePorPunto = OrdenadasTemp.FindIndex(o => o.PathInicial == OrigenUnionActual);
                            if (IndicePorPunto != -1)
                            {
                                OrdenIntermedio.Add(OrdenadasTemp[IndicePorPunto]);
                                OrdenadasTemp.RemoveAt(IndicePorPunto);
                            }
                        }
                    }
                    /* Tambien en camino 2*/

                    int i, cantDestino, ContDestinoActual, indiceBuqueda;
                    bool estaEnCamino;
                    // Runs once per remaining link: each pass scans the ordered links after the
                    // entry link and, after the first one whose destination still has leaving
                    // links, inserts those links in the same walk order; links never reached from
                    // the entry are left out.
                    for (cantDestino = OrdenadasTemp.Count, i = 0; i < cantDestino; i++)
                    {
                        estaEnCamino = false;
                        for (int x = 1; x < OrdenIntermedio.Count; x++)
                        {
                            ContDestinoActual = OrdenadasTemp.Where(o => o.PathInicial == OrdenIntermedio[x].PathFinal).ToList().Count;
                            for (ind = 0; ind < ContDestinoActual; ind++)
                            {
                                indiceBuqueda = OrdenadasTemp.FindIndex(o => o.PathInicial == OrdenIntermedio[x].PathFinal && !(o.PuntoInicial < OrdenIntermedio[x].PuntoFinal));
                                if (indiceBuqueda != -1)
                                {
                                    OrdenIntermedio.Insert(x + 1 + ind, OrdenadasTemp[indiceBuqueda]);
                                    OrdenadasTemp.RemoveAt(indiceBuqueda);
                                    estaEnCamino = true;
                                }
                                else
                                {
                                    indiceBuqueda = OrdenadasTemp.FindIndex(o => o.PathInicial == OrdenIntermedio[x].PathFinal);
                                    if (indiceBuqueda != -1)
                                    {
                                        OrdenIntermedio.Insert(x + 1 + ind, OrdenadasTemp[indiceBuqueda]);
                                        OrdenadasTemp.RemoveAt(indiceBuqueda);
                                        estaEnCamino = true;
                                    }
                                }
                            }
                            // Only one destination is expanded per pass; the outer loop repeats
                            // the scan.
                            if (estaEnCamino) break;
                        }
                    }
                    /*FIN Solo camino de entrada hacia otros caminos */
                    GenerarUnionesFinales(OrdenIntermedio);
                    int OrigenInterior = -1; //Supongo espacio exterior
                    // OrigenInterior -1 means the walk is on this path's own outline, whose
                    // vertices are not added here.
                    int PuntoUniendoActual = UnionesFinales[0].PuntoInicial;
                    for (int x = 0; x < UnionesFinales.Count; x++)
                    {
                        if (OrigenInterior != -1)
                        {
                            int PuntoParaIteracionSubCaminos = UnionesFinales[x].PuntoInicial;
                            bool evitar = false;
                            // When the exit point equals the entry point and the hop either
                            // returns to where it came from or is an inverted link, evitar forces
                            // one full turn so the child's outline is traced before it is left.
                            if (PuntoUniendoActual == PuntoParaIteracionSubCaminos && (UnionesFinales[x].PathFinal == UnionesFinales[x - 1].PathInicial || UnionesFinales[x].Invertido))
                            {
                                evitar = true;
                            }
                            // Walks forward from the entry vertex, wrapping from the last index to
                            // 0, until the vertex where the next hop leaves; with 4 vertices,
                            // entry 2 and exit 1, it visits 2, 3 and 0.
                            while (PuntoUniendoActual != PuntoParaIteracionSubCaminos || evitar)
                            {
                                evitar = false;
                                PuntosInternosUnidos.Add(Children[OrigenInterior].Vertices[PuntoUniendoActual]);
                                /* INICIO de para el camino que esta uniendo*/
                                List<Union> UnionesInternasLimpias = Children[OrigenInterior].UnionesInternas.Where(o => o.PathInicial == -1).ToList();
                                List<Union> UnionesInternasBien = UnionesInternasLimpias.Where(o => !(o.PuntoInicial == -1)).ToList();
                                List<Union> UnionesInternasOrdenadas = UnionesInternasBien.OrderBy(o => o.PathInicial).ThenBy(o => o.PuntoInicial).ToList();
                                int cantInternosEnCamino = UnionesInternasOrdenadas.Where(o => o.PuntoInicial == PuntoUniendoActual).ToList().Count;
                                int PrimeraUnionEnPunto = UnionesInternasOrdenadas.FindIndex(o => o.PuntoInicial == PuntoUniendoActual);

                                // If the child's start link begins at this vertex, the child's own
                                // route (entry index 0) is spliced in and the walk returns to this
                                // vertex.
                                if (Children[OrigenInterior].Children.Count != 0 && Children[OrigenInterior].PuntoInicialChild == PuntoUniendoActual)
                                {
                                    List<PuntoXY> PuntosGenerados = Children[OrigenInterior].UnirPuntosInternos(0);
                                    for (int i2 = 0; i2 < PuntosGenerados.Count; i2++)
                                    {
                                        PuntosInternosUnidos.Add(PuntosGenerados[i2]);
                                    }
                                    PuntosInternosUnidos.Add(Children[OrigenInterior].Vertices[PuntoUniendoActual]);
                                }
                                for (int indiceSubcaminos = 0; indiceSubcaminos < cantInternosEnCamino; indiceSubcaminos++)
                                {
                                    // The +1 maps from the filtered list, which lacks the child's
                                    // (-1,-1) start link, to the child's full sorted list, where
                                    // that link sits at index 0. Each recursive call overwrites
                                    // the child's PuntosInternosUnidos and UnionesFinales, so
                                    // those fields keep only the last splice.
                                    List<PuntoXY> PuntosGenerados = Children[OrigenInterior].UnirPuntosInternos(PrimeraUnionEnPunto + indiceSubcaminos + 1);
                                    for (int i2 = 0; i2 < PuntosGenerados.Count; i2++)
                                    {
                                        PuntosInternosUnidos.Add(PuntosGenerados[i2]);
                                    }
                                    PuntosInternosUnidos.Add(Children[OrigenInterior].Vertices[PuntoUniendoActual]);
                                }
                                PuntoUniendoActual++;
                                if (PuntoUniendoActual == Children[OrigenInterior].Vertices.Count)
                                {
                                    PuntoUniendoActual = 0;
                                }
                            }
                        }
                        if (OrigenInterior != -1)
                        {
                            // Adds the exit vertex of the child being left before the walk moves
                            // on to the next hop's destination.
                            PuntosInternosUnidos.Add(Children[OrigenInterior].Vertices[PuntoUniendoActual]); //Evaluo punto inicial de conexión actual
                        }
                        OrigenInterior = UnionesFinales[x].PathFinal;
                        PuntoUniendoActual = UnionesFinales[x].PuntoFinal;
                        if (OrigenInterior != -1)
                        {
                            // Adds the entry vertex of the new child; its outline is walked when
                            // the next hop is processed.
                            PuntosInternosUnidos.Add(Children[OrigenInterior].Vertices[PuntoUniendoActual]);
                        }

                        //Puntos iniciales:
                        /* Primero Punto inicial camino origen
                         * Segundo for depuntointerior->finpunto del camino destino del anterior
                         * aqui da vueltas por
                         * Tercero en punto fin camino destino inicia el ciclo de los subcaminos 
                         */

                    }
                }
                //End of Unir puntos
            }
            catch { }
            return PuntosInternosUnidos;
        }

        public void BorrarUnionesFinalesAcumuladas()
        {
            // Creates fresh lists at every level, which GenerarUnionesFinales then appends to
            // during route building.
            UnionesFinalesAcumuladas = new List<Union>();
            for (int i = 0; i < Children.Count; i++)
            {
                Children[i].BorrarUnionesFinalesAcumuladas();
            }
        }

        public void RemoveLink(String Idn, double X, double Y)
        {
            // Leading segments pick children; the last one indexes UnionesInternas in insertion
            // order, not in the sorted order used by UnirPuntosInternos.
            String[] idSegmenado = Idn.Split(new char[] { ':' });
            if (idSegmenado.Count() == 1)
            {
                int id = Convert.ToInt32(idSegmenado[0]);
                Union UnionRemovida = UnionesInternas[id];
                UnionesInternas.RemoveAt(id);

                // Removing the start link promotes the first remaining link from this path's own
                // vertices: its point moves into PuntoInicialChild and its PuntoInicial becomes
                // -1, so a start link exists while any such link remains.
                if (UnionRemovida.PathInicial == -1 && UnionRemovida.PuntoInicial == -1)
                {
                    if (UnionesInternas.FindIndex(o => o.PathInicial == -1) != -1)
                    {

                        Union Reemplazo = UnionesInternas.Find(o => o.PathInicial == -1);
                        PuntoInicialChild = Reemplazo.PuntoInicial;
                        Reemplazo.PuntoInicial = -1;
                    }
                }
            }
            else
            {
                
                string subId = Idn.Substring(Idn.IndexOf(':') + 1);
                Children[Convert.ToInt32(idSegmenado[0])].RemoveLink(subId, X, Y);
            }
        }

        public void GenerarUnionesFinales(List<Union> OrdenIntermedio)
        {
            // Turns the ordered links into hops that each leave from the current location: a link
            // starting elsewhere is preceded by inverted copies of the links that back out until
            // it fits, and x -= 1 retries it; after the loop the walk backs out to -1. Example:
            // order -1→0, 0→1, -1→2 gives -1→0, 0→1, inverted 0→1, inverted -1→0, -1→2, inverted
            // -1→2.
            int OrigenUnionActual = -1;
            UnionesFinales = new List<Union>();
            for (int x = 0; x < OrdenIntermedio.Count; x++)
            {
                if (OrigenUnionActual == OrdenIntermedio[x].PathInicial)
                {
                    UnionesFinales.Add(OrdenIntermedio[x]);
                    OrigenUnionActual = OrdenIntermedio[x].PathFinal;
                }
                else
                {
                    Union Inverido = OrdenIntermedio.Find(o => o.PathFinal == OrigenUnionActual);
                    UnionesFinales.Add(Inverido.Invertir());
                    OrigenUnionActual = Inverido.PathInicial;
                    x -= 1;
                }
            }
            while (OrigenUnionActual != -1)
            {
                Union Invertido = OrdenIntermedio.Find(o => o.PathFinal == OrigenUnionActual);
                UnionesFinales.Add(Invertido.Invertir());
                OrigenUnionActual = Invertido.PathInicial;
            }

            for (int x = 0; x < UnionesFinales.Count; x++)
            {
                // Keeps hops from every call on this path since the last clear, so a child entered
                // several times during one route lists all of its hops.
                UnionesFinalesAcumuladas.Add(UnionesFinales[x]);
            }
        }
        /* Este metodo buscara en la variable UnionesFinalesAcumuladas
         * todos los caminos hijos, y vera si todos estan unidos a caminos
         * distintos, por ende si esta función llega a false, eso significará
         * que existen caminos que quedaron desconectados tras una operación
         * local, y que por ende, no se calculan puntos para ellos.
         */
        public Boolean VerificarConsistenciaDeUniones()
        {
            // A child counts as reached if any accumulated hop ends in it; reached children with
            // children of their own are checked recursively, and lookup errors are ignored. On
            // success, G-code is generated at the default speed 350, which also resets startSpeed,
            // here and at each nested level that passes.
            List<int> CaminosUnidos = new List<int>();
            bool TotalmenteConsistente = true;
            for (int i = 0; i < UnionesFinalesAcumuladas.Count; i++)
            {
                if (!CaminosUnidos.Contains(UnionesFinalesAcumuladas[i].PathFinal) && UnionesFinalesAcumuladas[i].PathFinal != -1)
                {
                    CaminosUnidos.Add(UnionesFinalesAcumuladas[i].PathFinal);
                    try
                    {
                        if (Children[UnionesFinalesAcumuladas[i].PathFinal].Children.Count != 0)
                        {
                            if (!(Children[UnionesFinalesAcumuladas[i].PathFinal].VerificarConsistenciaDeUniones()))
                            {
                                TotalmenteConsistente = false;
                                break;
                            }
                        }
                    }
                    catch { }
                }
            }

            // Compares distinct reached children with the child count: 3 children with hops ending
            // only in 0 and 2 gives 2 against 3, so false.
            if (CaminosUnidos.Count == Children.Count && TotalmenteConsistente == true)
            {
                CodigoGGenerado = GenerarCodigoG();
                return true;
            }
            return false;
        }

        public List<int> ListarCaminosUnidos()
        {
            // Distinct children reached by accumulated hops, in first-seen order and without
            // recursion; -1 is excluded.
            List<int> CaminosUnidos = new List<int>();
            for (int i = 0; i < UnionesFinalesAcumuladas.Count; i++)
            {
                if (!CaminosUnidos.Contains(UnionesFinalesAcumuladas[i].PathFinal) && UnionesFinalesAcumuladas[i].PathFinal != -1)
                {
                    CaminosUnidos.Add(UnionesFinalesAcumuladas[i].PathFinal);
                }
                
            }
            return CaminosUnidos;
        }

        public int ContarCaminosAnidados()
        {
            int CaminosTotales = 0;
            for (int i = 0; i < Children.Count; i++)
            {
                CaminosTotales += Children[i].ContarCaminosAnidados();
            }
            CaminosTotales += Children.Count;
            return CaminosTotales;
        }

        public String GenerarCodigoG()
        {
            return GenerarCodigoG(350);
        }


        public String GenerarCodigoG(double Speed)
        {
            PuntoXY LastPoint = new PuntoXY(0, 0);
            // The header uses well-known codes for the XY plane, absolute millimetre coordinates
            // and feed per minute, zeroes the current position and then sets the feed; Speed is
            // written with at most two decimals, so 350 becomes F350 and 350.5 becomes F350.5.
            string CodigoGenerado = "G17 G90 G21\nG94\nG92 X0 Y0 Z0\nG54\nT08\nG00 S0 M03\nZ.24\nG1 F" + Speed.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "\n";
            startSpeed = Speed;
            for (int i = 0; i < PuntosInternosUnidos.Count; i++)
            {
                // A point is written only if it is the first or lies more than 0.5 from the last
                // written point, as measured by DistanciaA with Scale; skipped points do not move
                // LastPoint, so a run of short steps is written once it drifts past 0.5.
                if (i == 0 || LastPoint.DistanciaA(PuntosInternosUnidos[i], Scale) > 0.5)
                {
                    CodigoGenerado += PuntosInternosUnidos[i].CadenaGCode(Vertices[PuntoInicialChild], Scale) + "\n";
                    LastPoint = PuntosInternosUnidos[i];
                }
            }
            // The program ends with a move back to the start vertex.
            CodigoGenerado += Vertices[PuntoInicialChild].CadenaGCode(Vertices[PuntoInicialChild], Scale) + "\n";
            CodigoGGenerado = CodigoGenerado;
            return CodigoGenerado;
        }

        public Boolean NuevaUnionManual(String NuevaBase, String[] ArbolOrigen, String[] ArbolDestino)
        {
            // Both address arrays lose their first element at each level; while the shortened
            // destination has more than two entries, the call descends into the child named by the
            // first segment of NuevaBase. At the target level the destination is [child, point],
            // and the origin is either [child, point] or, when the lengths differ, a point on this
            // path's own outline.
            String[] NuevoArbolOrigen = new String[ArbolOrigen.Length - 1];
            String[] NuevoArbolDestino = new String[ArbolDestino.Length - 1];
            for (int i = 1; i < ArbolOrigen.Length; i++)
            {
                NuevoArbolOrigen[i - 1] = ArbolOrigen[i];
            }
            for (int i = 1; i < ArbolDestino.Length; i++)
            {
                NuevoArbolDestino[i - 1] = ArbolDestino[i];
            }

            /*Si se necesita descender se hace recursivamente */
            if (NuevoArbolDestino.Length > 2)
            {

                String[] ArrNuevaBase = NuevaBase.Split(new char[] { ':' });
                int NumeroNuevaBase = Convert.ToInt32(ArrNuevaBase[0]);
                String[] ElementosNuevaBase = new String[ArrNuevaBase.Length - 1];
                for (int i = 1; i < ArrNuevaBase.Length; i++)
                {
                    ElementosNuevaBase[i - 1] = ArrNuevaBase[i];
                }
                String NuevaBaseCadena = String.Join(":", ElementosNuevaBase);
                return Children[NumeroNuevaBase].NuevaUnionManual(NuevaBaseCadena, NuevoArbolOrigen, NuevoArbolDestino);
            }
            else
            {
                /* un if para cada caso
                 * Partir en que origen es positivo
                 * El origen ya esta unido, el destino debe estar libre
                 * Si ambos estan libres, el destino debe reajustar uniones anteriores
                 * y pasar a liderar union posterior
                 * Ojo con el origen en este caso, caso raro, origen general en un subnivel*/
                List<int> CaminosUnidos = ListarCaminosUnidos();
                if (NuevoArbolDestino.Length == NuevoArbolOrigen.Length)
                {
                    // A link between two children already on the route is refused; otherwise it is
                    // stored so it starts from the reached side, or from the destination side when
                    // neither is reached.
                    if (CaminosUnidos.Contains(Convert.ToInt32(NuevoArbolOrigen[0])) && CaminosUnidos.Contains(Convert.ToInt32(NuevoArbolDestino[0])))
                    {
                        return false;
                    }
                    else if (CaminosUnidos.Contains(Convert.ToInt32(NuevoArbolOrigen[0])))
                    {
                        UnionesInternas.Add(new Union(Convert.ToInt32(NuevoArbolOrigen[0]), Convert.ToInt32(NuevoArbolOrigen[1]), Convert.ToInt32(NuevoArbolDestino[0]), Convert.ToInt32(NuevoArbolDestino[1])));
                    }
                    else
                    {
                        UnionesInternas.Add(new Union(Convert.ToInt32(NuevoArbolDestino[0]), Convert.ToInt32(NuevoArbolDestino[1]), Convert.ToInt32(NuevoArbolOrigen[0]), Convert.ToInt32(NuevoArbolOrigen[1])));
                    }
                }
                else //con el origen siendo General
                {

                    if (CaminosUnidos.Contains(Convert.ToInt32(NuevoArbolDestino[0])))
                    {
                        return false;
                    }
                    else
                    {
                        // The first link from this path's own outline becomes the start link: its
                        // point moves into PuntoInicialChild and the link stores (-1,-1).
                        if (UnionesInternas.FindIndex(x => x.PathInicial == -1 && x.PuntoInicial == -1) == -1)
                        {
                            PuntoInicialChild = Convert.ToInt32(NuevoArbolOrigen[0]);
                            UnionesInternas.Add(new Union(-1, -1, Convert.ToInt32(NuevoArbolDestino[0]), Convert.ToInt32(NuevoArbolDestino[1])));
                        }
                        else
                        {
                            UnionesInternas.Add(new Union(-1, Convert.ToInt32(NuevoArbolOrigen[0]), Convert.ToInt32(NuevoArbolDestino[0]), Convert.ToInt32(NuevoArbolDestino[1])));
                        }
                    }
                }
                // Reorders older links against the new one, which is last in the list.
                OrdenarUnionesPreexistentes();
                return true;
            }
        }

        public void OrdenarUnionesPreexistentes()
        {
            // Needs at least one link; the most recently added one is treated as the new link.
            Union UltimaUnion = UnionesInternas[UnionesInternas.Count - 1];
            OrdenarUnionesPreexistentes(UltimaUnion);
        }

        /* Ordena las uniones cuando una nueva hace que el conjunto quede desordenado*/
        public void OrdenarUnionesPreexistentes(Union UltimaUnionAgregada)
        {
            int UltimoPathAgregado = UltimaUnionAgregada.PathFinal;
            // Another link ending in the same child as the new one is inverted with
            // Union.Invertir, and the search repeats from that link, since its new end may collide
            // with a further link.
            int IndiceCaminoSinOrdenar = UnionesInternas.FindIndex(o => o.PathFinal == UltimoPathAgregado && !(o == UltimaUnionAgregada));
            if (IndiceCaminoSinOrdenar != -1)
            {

                Union Anterior = UnionesInternas[IndiceCaminoSinOrdenar];
                Union.Invertir(Anterior);
                OrdenarUnionesPreexistentes(Anterior);
            }
        }

        public int AddPoint(int UsrId, String CaminoCompleto, String Camino, double X, double Y)
        {


            // An empty Camino targets this path's own outline: the edge nearest to (X, Y) is
            // found, including the closing edge from the last vertex to vertex 0, and the point's
            // projection is inserted when it falls within that segment. The returned index lets
            // the parent shift its links; -1 means nothing was inserted.
            if (Camino == "")
            {
                PuntoXY punto = new PuntoXY(X, Y);
                double distanciaMinima = -1;
                int VerticeMasCercano = 0;
                PuntoXY actual = Vertices[0];
                PuntoXY siguiente = Vertices[0];
                for (int i = 0; i < Vertices.Count; i++)
                {
                    PuntoXY v = Vertices[i];
                    PuntoXY u;
                    int nuevoIndice;
                    try
                    {
                        // Past the last vertex the index throws, and the catch supplies the
                        // closing edge back to vertex 0.
                        u = Vertices[i + 1];
                        nuevoIndice = i + 1;
                    }
                    catch
                    {
                        u = Vertices[0];
                        nuevoIndice = 0;
                    }
                    double nuevadistancia = PuntoXY.distanciaPuntoASegmento(punto, v, u);
                    // The strict comparison keeps the first edge on ties; -1 marks that no
                    // distance has been recorded yet.
                    if (nuevadistancia < distanciaMinima || distanciaMinima == -1)
                    {
                        distanciaMinima = nuevadistancia;
                        VerticeMasCercano = nuevoIndice;
                        actual = v;
                        siguiente = u;
                    }
                }



                if (PuntoXY.ProyeccionDentroDeSegmento(punto, actual, siguiente))
                {
                    PuntoXY nuevoPunto = PuntoXY.Proyeccion(punto, actual, siguiente);
                    // Inserting at the edge's end index puts the point between its two vertices;
                    // for the closing edge that index is 0, which still lies between the last and
                    // first vertices of the ring.
                    Vertices.Insert(VerticeMasCercano, nuevoPunto);

                    // Message type 2 answers the requesting user with the full path address, the
                    // index used and the new point.
                    parentGW.NewMsg(2, "Response}AddPoint}" + CaminoCompleto + "}" + VerticeMasCercano + "}" + nuevoPunto.Cadena(), UsrId);
                    //Se confirma el nuevo punto a cliente

                    if (PuntoInicialChild >= VerticeMasCercano)
                    {
                        // Keeps the start vertex on the same point after the insertion shifts
                        // indexes, e.g. inserting at 0 moves start 0 to 1.
                        PuntoInicialChild++;
                    }

                    // Links from this outline at or after the insertion shift likewise; the start
                    // link stores -1 and is skipped, since PuntoInicialChild covers it.
                    List<Union> ListadoNecesitadosDeAjuste = UnionesInternas.FindAll(o => o.PathInicial == -1 && !(o.PuntoInicial < VerticeMasCercano));
                    for (int i = 0; i < ListadoNecesitadosDeAjuste.Count; i++)
                    {
                        ListadoNecesitadosDeAjuste[i].PuntoInicial += 1;
                    }
                    return VerticeMasCercano;
                }
            }
            else
            {
                if (Camino.Contains(':'))
                {
                    String[] CaminosSplit = Camino.Split(new char[] { ':' });
                    int Numerocamino = Convert.ToInt32(CaminosSplit[0]);
                    // Descends one level; the return value is dropped because only the level whose
                    // Camino is a single index adjusts links for the child that changed.
                    Children[Numerocamino].AddPoint(UsrId, CaminoCompleto, Camino.Substring(Camino.IndexOf(':') + 1), X, Y);
                }
                else
                {
                    int NumeroCamino = Convert.ToInt32(Camino);
                    int PuntoAModificar = Children[NumeroCamino].AddPoint(UsrId, CaminoCompleto, "", X, Y);
                    if (PuntoAModificar != -1)
                    {
                        // This level owns the links that refer to child NumeroCamino's vertices,
                        // so their start and end indexes at or after the insertion both move up by
                        // one.
                        List<Union> ListadoNecesitadosDeAjuste = UnionesInternas.FindAll(o => o.PathInicial == NumeroCamino && !(o.PuntoInicial < PuntoAModificar));
                        for (int i = 0; i < ListadoNecesitadosDeAjuste.Count; i++)
                        {
                            ListadoNecesitadosDeAjuste[i].PuntoInicial += 1;
                        }
                        ListadoNecesitadosDeAjuste = UnionesInternas.FindAll(o => o.PathFinal == NumeroCamino && !(o.PuntoFinal < PuntoAModificar));
                        for (int i = 0; i < ListadoNecesitadosDeAjuste.Count; i++)
                        {
                            ListadoNecesitadosDeAjuste[i].PuntoFinal += 1;
                        }
                    }
                }
            }
            // Reached when nothing was inserted at this level or after a descent.
            return -1;
        }
    }
}
