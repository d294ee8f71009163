using System;
using System.Linq;

namespace WindowsService3
{
    /// <summary>
    /// Point or vector in the plane, used both for positions and for differences between them.
    /// </summary>
    public class PuntoXY
    {
        public double X { get; set; }
        public double Y { get; set; }

        public PuntoXY()
        {
            this.X = 0.0;
            this.Y = 0.0;
        }
        public PuntoXY(double _X,double _Y)
        {
            this.X = _X;
            this.Y = _Y;
        }
        /// <summary>
        /// Formats as "X;Y" in the current culture, so the decimal separator may be a comma.
        /// </summary>
        public string Cadena()
        {
            return X.ToString() + ";" + Y.ToString();
        }

        /// <summary>
        /// G-code pair relative to OriginPoint, scaled, with Y negated and at most four decimals.
        /// Example: (12,5), origin (2,1), scale 0.5 gives "X5 Y-2". Commas become dots so comma
        /// locales still produce valid G-code.
        /// </summary>
        public string CadenaGCode(PuntoXY OriginPoint, double Scale)
        {
            return ("X" + ((this.X - OriginPoint.X) * Scale).ToString("0.####") + " Y" + (-(this.Y - OriginPoint.Y) * Scale).ToString("0.####")).Replace(',', '.');
        }
        /// <summary>
        /// Euclidean distance multiplied by Scale: (0,0) to (3,4) with scale 2 gives 10.
        /// </summary>
        public double DistanciaA(PuntoXY target, double Scale)
        {
            // pitag !!!

            double dy = this.Y - target.Y;
            double dx = this.X - target.X;

            return Math.Sqrt(dx * dx + dy * dy) * Scale;

        }





        public static PuntoXY operator +(PuntoXY a, PuntoXY b)
        {
            return new PuntoXY(a.X + b.X, a.Y + b.Y);

        }
        public static PuntoXY operator -(PuntoXY a, PuntoXY b)
        {
            return new PuntoXY(a.X - b.X, a.Y - b.Y);

        }
        /// <summary>
        /// Both operand orders are defined so that t * v and v * t both compile.
        /// </summary>
        public static PuntoXY operator *(double a, PuntoXY b)
        {
            return new PuntoXY(a * b.X, a * b.Y);

        }
        public static PuntoXY operator *(PuntoXY a, double b)
        {
            return new PuntoXY(b * a.X, b * a.Y);

        }

        public static double SqrDistance(PuntoXY a, PuntoXY b)
        {
            PuntoXY d = a - b;
            return d.X * d.X + d.Y * d.Y;
        }

        public static double dot(PuntoXY a, PuntoXY b)
        {
            return a.X * b.X + a.Y * b.Y;
        }


        /// <summary>
        /// Z part of the 3D cross product, positive when v lies counterclockwise from this; (1,0)
        /// cross (0,1) is 1.
        /// </summary>
        public double Cross(PuntoXY v)
        {
            return this.X * v.Y - this.Y * v.X;
        }

        /// <summary>
        /// Equal when both coordinates differ by less than 1e-10. A non-PuntoXY argument throws on
        /// the cast, and null throws on access.
        /// </summary>
        public override bool Equals(object obj)
        {
            PuntoXY target = (PuntoXY)obj;

            return (this.X - target.X).IsZero()
                && (this.Y - target.Y).IsZero();

        }




        public static double distanciaPuntoASegmento(PuntoXY p, PuntoXY v, PuntoXY w)
        {
            // Return minimum distance between line segment vw and point p
            double l2 = SqrDistance(v, w);  // i.e. |w-v|^2 -  avoid a sqrt
            if (l2 == 0.0)
                return Math.Sqrt(SqrDistance(p, v));   // v == w case
            // Consider the line extending the segment, parameterized as v + t (w - v).
            // We find projection of point p onto the line. 
            // It falls where t = [(p-v) . (w-v)] / |w-v|^2
            double t = Math.Max(0, Math.Min(1, dot(p - v, w - v) / l2));
            PuntoXY projection = v + t * (w - v);  // Projection falls on the segment
            return Math.Sqrt(SqrDistance(p, projection));
        }

        /// <summary>
        /// True only when the projection lands strictly inside the segment. Because t is clamped,
        /// endpoints and points beyond them give false, as does a zero-length segment.
        /// </summary>
        public static bool ProyeccionDentroDeSegmento(PuntoXY p, PuntoXY v, PuntoXY w)
        {
            double l2 = SqrDistance(v, w);  // i.e. |w-v|^2 -  avoid a sqrt
            if (l2 == 0.0)
                return false;   // v == w case
            // Consider the line extending the segment, parameterized as v + t (w - v).
            // We find projection of point p onto the line. 
            // It falls where t = [(p-v) . (w-v)] / |w-v|^2
            double t = Math.Max(0, Math.Min(1, dot(p - v, w - v) / l2));

            if (t == 0.0 || t == 1.0)
            {
                return false;
            }
            return true;
        }


        /// <summary>
        /// Projects onto the infinite line through v and w without clamping. When v equals w, l2 is
        /// zero and both coordinates come out NaN.
        /// </summary>
        public static PuntoXY Proyeccion(PuntoXY p, PuntoXY v, PuntoXY w)
        {
            double l2 = SqrDistance(v, w);  // i.e. |w-v|^2 -  avoid a sqrt
                                            // Consider the line extending the segment, parameterized as v + t (w - v).
                                            // We find projection of point p onto the line. 
                                            // It falls where t = [(p-v) . (w-v)] / |w-v|^2
            double t = dot(p - v, w - v) / l2;
            
            return v + t * (w - v);
        }

        /// <summary>
        /// Exact comparison, unlike the tolerance used by Equals.
        /// </summary>
        public static bool isEqual(PuntoXY p, PuntoXY q)
        {
            return p.X == q.X && q.Y == p.Y;
        }

        /// <summary>
        /// Tests segments p–p2 and q–q2. Collinear overlap counts only when the flag is set, and
        /// then intersection is left at (0,0).
        /// </summary>
        public static bool LineSegementsIntersect(PuntoXY p, PuntoXY p2, PuntoXY q, PuntoXY q2,
    out PuntoXY intersection, bool considerCollinearOverlapAsIntersect = false)
        {
            intersection = new PuntoXY();

            PuntoXY r = p2 - p;
            PuntoXY s = q2 - q;
            double rxs = r.Cross(s);
            double qpxr = (q - p).Cross(r);
           
            // If r x s = 0 and (q - p) x r = 0, then the two lines are collinear.
            if (rxs.IsZero() && qpxr.IsZero())
            {
                // 1. If either  0 <= (q - p) * r <= r * r or 0 <= (p - q) * s <= * s
                // then the two lines are overlapping,
                if (considerCollinearOverlapAsIntersect)
                    if ((0 <= dot(q - p, r) && dot(q - p, r) <= dot(r, r)) || (0 <= dot(p - q, s) && dot(p - q, s) <= dot(s, s)))
                        return true;

                // 2. If neither 0 <= (q - p) * r = r * r nor 0 <= (p - q) * s <= s * s
                // then the two lines are collinear but disjoint.
                // No need to implement this expression, as it follows from the expression above.
                return false;
            }

            // 3. If r x s = 0 and (q - p) x r != 0, then the two lines are parallel and non-intersecting.
            if (rxs.IsZero() && !qpxr.IsZero())
                return false;

            // t = (q - p) x s / (r x s)
            double t = (q - p).Cross(s) / rxs;

            // u = (q - p) x r / (r x s)

            double u = (q - p).Cross(r) / rxs;

            // 4. If r x s != 0 and 0 <= t <= 1 and 0 <= u <= 1
            // the two line segments meet at the point p + t r = q + u s.
            if (!rxs.IsZero() && (0 <= t && t <= 1) && (0 <= u && u <= 1))
            {
                // We can calculate the intersection point using either t or u.
                intersection = p + t * r;

                // An intersection was found.
                return true;
            }

            // 5. Otherwise, the two line segments are not parallel but do not intersect.
            return false;
        }

    }

    public static class Extensions
    {
        /// <summary>
        /// Absolute tolerance, applied the same way whatever the size of the coordinates.
        /// </summary>
        const double Epsilon = 0.0000000001;

        public static bool IsZero(this double d)
        {
            return Math.Abs(d) < Epsilon;
        }
    }

}
