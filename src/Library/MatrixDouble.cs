namespace Zalvovex.Library
{
    /// <summary>
    /// A dense matrix of doubles, stored row by row.
    /// </summary>
    public class MatrixDouble
    {
        internal int Rows;
        internal int Columns;
        internal double[] Data;

        /// <summary>
        /// An empty matrix, for LEquations to size and fill.
        /// </summary>
        public MatrixDouble()
            : this(0, 0)
        {
        }

        /// <summary>
        /// A rows by columns matrix of zeros.
        /// </summary>
        public MatrixDouble(int rows, int columns)
        {
            Init(rows, columns);
        }

        /// <summary>
        /// Resizes to rows by columns and clears every element.
        /// </summary>
        internal void Init(int rows, int columns)
        {
            Rows = rows;
            Columns = columns;
            Data = new double[rows * columns];
        }

        public void SetElement(int row, int column, double value)
        {
            Data[row * Columns + column] = value;
        }

        /// <summary>
        /// The live elements, row by row, not a copy.
        /// </summary>
        public double[] GetData()
        {
            return Data;
        }
    }
}
