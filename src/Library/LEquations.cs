using System;

namespace Zalvovex.Library
{
    /// <summary>
    /// The linear system a·x = b, solved in the least-squares sense.
    /// </summary>
    public class LEquations
    {
        /// <summary>
        /// Relative rounding error of a double.
        /// </summary>
        const double Epsilon = 2.220446049250313e-16;
        /// <summary>
        /// Jacobi sweeps converge quadratically and need far fewer; the bound only stops a sweep
        /// that rounding keeps from settling.
        /// </summary>
        const int MaxSweep = 100;

        private MatrixDouble A;
        private MatrixDouble B;

        public LEquations(MatrixDouble a, MatrixDouble b)
        {
            A = a;
            B = b;
        }

        /// <summary>
        /// Solves through the generalized (Moore–Penrose) inverse: with the singular value
        /// decomposition a = U·S·Vᵀ, ap = V·S⁺·Uᵀ and result = ap·b, the least-squares solution of
        /// least norm. result is columns × b's columns, ap columns × rows, u rows × columns and v
        /// columns × columns; the singular values are not sorted. eps is the precision the
        /// rotations iterate to, never taken below rows × Epsilon, the rounding of a column's dot
        /// product. A singular value that is rounding noise counts as zero (its column of u stays
        /// zero), so a rank-deficient or under-determined a still gives a finite result.
        /// </summary>
        public void GetRootsetGinv(MatrixDouble result, MatrixDouble ap, MatrixDouble u, MatrixDouble v, double eps)
        {
            int rows = A.Rows;
            int columns = A.Columns;
            double precision = Math.Max(eps, rows * Epsilon);
            // One-sided Jacobi: W = a·V, and plane rotations of column pairs of W (and the same
            // ones of V) go on until every pair is orthogonal. The column lengths of W are then the
            // singular values, and its normalised columns are U.
            double[] w = (double[])A.Data.Clone();
            v.Init(columns, columns);
            double[] vd = v.Data;
            for (int i = 0; i < columns; i++)
            {
                vd[i * columns + i] = 1;
            }

            // A column no longer than sqrt(rows·columns)·Epsilon times a's Frobenius norm is
            // rounding noise: it is neither rotated nor inverted.
            double negligible = 0;
            foreach (double value in w)
            {
                negligible += value * value;
            }
            negligible *= rows * columns * Epsilon * Epsilon;

            bool rotated = true;
            for (int sweep = 0; rotated && sweep < MaxSweep; sweep++)
            {
                rotated = false;
                for (int p = 0; p < columns - 1; p++)
                {
                    for (int q = p + 1; q < columns; q++)
                    {
                        double alpha = 0, beta = 0, gamma = 0;
                        for (int i = 0; i < rows; i++)
                        {
                            double wp = w[i * columns + p];
                            double wq = w[i * columns + q];
                            alpha += wp * wp;
                            beta += wq * wq;
                            gamma += wp * wq;
                        }
                        // A pair is left alone once it is orthogonal to the precision, or when
                        // one of its columns is noise.
                        if (Math.Abs(gamma) <= precision * Math.Sqrt(alpha * beta) || alpha <= negligible || beta <= negligible)
                        {
                            continue;
                        }
                        rotated = true;
                        // The rotation that diagonalises [[alpha, gamma], [gamma, beta]], with the
                        // smaller angle: tan = t.
                        double zeta = (beta - alpha) / (2 * gamma);
                        double t = (zeta >= 0 ? 1 : -1) / (Math.Abs(zeta) + Math.Sqrt(1 + zeta * zeta));
                        double c = 1 / Math.Sqrt(1 + t * t);
                        double s = c * t;
                        Rotate(w, rows, columns, p, q, c, s);
                        Rotate(vd, columns, columns, p, q, c, s);
                    }
                }
            }

            double[] sigma = new double[columns];
            for (int j = 0; j < columns; j++)
            {
                double sum = 0;
                for (int i = 0; i < rows; i++)
                {
                    sum += w[i * columns + j] * w[i * columns + j];
                }
                sigma[j] = sum <= negligible ? 0 : Math.Sqrt(sum);
            }

            u.Init(rows, columns);
            ap.Init(columns, rows);
            for (int j = 0; j < columns; j++)
            {
                if (sigma[j] == 0)
                {
                    continue;
                }
                for (int i = 0; i < rows; i++)
                {
                    u.Data[i * columns + j] = w[i * columns + j] / sigma[j];
                }
                // ap += v_j · u_jᵀ / sigma_j
                for (int k = 0; k < columns; k++)
                {
                    double factor = vd[k * columns + j] / sigma[j];
                    for (int i = 0; i < rows; i++)
                    {
                        ap.Data[k * rows + i] += factor * u.Data[i * columns + j];
                    }
                }
            }

            int bColumns = B.Columns;
            result.Init(columns, bColumns);
            for (int k = 0; k < columns; k++)
            {
                for (int j = 0; j < bColumns; j++)
                {
                    double sum = 0;
                    for (int i = 0; i < rows; i++)
                    {
                        sum += ap.Data[k * rows + i] * B.Data[i * bColumns + j];
                    }
                    result.Data[k * bColumns + j] = sum;
                }
            }
        }

        /// <summary>
        /// Replaces columns p and q of the row-major matrix m by c·p − s·q and s·p + c·q.
        /// </summary>
        private static void Rotate(double[] m, int rows, int columns, int p, int q, double c, double s)
        {
            for (int i = 0; i < rows; i++)
            {
                double mp = m[i * columns + p];
                double mq = m[i * columns + q];
                m[i * columns + p] = c * mp - s * mq;
                m[i * columns + q] = s * mp + c * mq;
            }
        }
    }
}
