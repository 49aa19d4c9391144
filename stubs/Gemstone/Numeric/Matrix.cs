// Stand-in for the outside library's matrix (Gemstone.Numeric.Matrix<T>): a matrix kept as an array of
// rows; the least-squares solution of a double matrix is handed on to MathNet.Numerics (QR decomposition).

using MathNet.Numerics.LinearAlgebra.Double;

namespace Gemstone.Numeric;

/// <summary>
/// A matrix of <typeparamref name="T"/> values, stored as an array of rows.
/// </summary>
public class Matrix<T>
{
    private readonly T[][] m_rows;

    /// <summary>Creates a matrix of <paramref name="rows"/> × <paramref name="columns"/> values, each <paramref name="value"/>.</summary>
    public Matrix(int rows, int columns, T value) =>
        m_rows = Enumerable.Range(0, rows).Select(_ => Enumerable.Repeat(value, columns).ToArray()).ToArray();

    /// <summary>Creates a matrix of <paramref name="columns"/> columns, each a copy of <paramref name="column"/>.</summary>
    public Matrix(T[] column, int columns) =>
        m_rows = column.Select(value => Enumerable.Repeat(value, columns).ToArray()).ToArray();

    /// <summary>Creates a matrix of <paramref name="rows"/> rows, each a copy of <paramref name="row"/>.</summary>
    public Matrix(int rows, T[] row) =>
        m_rows = Enumerable.Range(0, rows).Select(_ => (T[])row.Clone()).ToArray();

    /// <summary>Creates a matrix of copies of the given rows, which must be of equal length.</summary>
    public Matrix(T[][] rows)
    {
        if (rows.Any(row => row.Length != rows[0].Length))
            throw new ArgumentException("Rows of a matrix must be of equal length.", nameof(rows));

        m_rows = rows.Select(row => (T[])row.Clone()).ToArray();
    }

    /// <summary>Gets the row at <paramref name="row"/> (the matrix's own array: writes change the matrix).</summary>
    public T[] this[int row] => m_rows[row];

    public int NRows => m_rows.Length;

    public int NColumns => m_rows.Length == 0 ? 0 : m_rows[0].Length;

    /// <summary>Gets a copy of the <paramref name="nRows"/> × <paramref name="nColumns"/> block at (<paramref name="row"/>, <paramref name="column"/>).</summary>
    public Matrix<T> GetSubmatrix(int row, int column, int nRows, int nColumns)
    {
        if (row < 0 || column < 0 || nRows < 0 || nColumns < 0 || row + nRows > NRows || column + nColumns > NColumns)
            throw new ArgumentOutOfRangeException(nameof(row), $"Block {nRows}x{nColumns} at ({row}, {column}) is outside the {NRows}x{NColumns} matrix.");

        return new Matrix<T>(m_rows.Skip(row).Take(nRows).Select(values => values.Skip(column).Take(nColumns).ToArray()).ToArray(), true);
    }

    /// <summary>Writes <paramref name="block"/> into this matrix at (<paramref name="row"/>, <paramref name="column"/>).</summary>
    public void ReplaceSubmatrix(Matrix<T> block, int row, int column)
    {
        if (row < 0 || column < 0 || row + block.NRows > NRows || column + block.NColumns > NColumns)
            throw new ArgumentOutOfRangeException(nameof(block), $"Block {block.NRows}x{block.NColumns} at ({row}, {column}) is outside the {NRows}x{NColumns} matrix.");

        for (int i = 0; i < block.NRows; i++)
            Array.Copy(block.m_rows[i], 0, m_rows[row + i], column, block.NColumns);
    }

    /// <summary>Gets a copy of the column at <paramref name="column"/>.</summary>
    public T[] GetColumn(int column) => GetColumnEnumerable(column).ToArray();

    /// <summary>Gets the values of the column at <paramref name="column"/>.</summary>
    public IEnumerable<T> GetColumnEnumerable(int column) => m_rows.Select(row => row[column]);

    /// <summary>Gets a copy of the row at <paramref name="row"/>.</summary>
    public T[] GetRow(int row) => (T[])m_rows[row].Clone();

    /// <summary>Gets a new matrix of <paramref name="transform"/> applied to each value.</summary>
    public Matrix<TOut> TransformByValue<TOut>(Func<T, TOut> transform) =>
        new(m_rows.Select(row => row.Select(transform).ToArray()).ToArray(), true);

    /// <summary>Gets a new matrix of <paramref name="transform"/> applied to each value with its row and column.</summary>
    public Matrix<TOut> TransformByValue<TOut>(Func<T, int, int, TOut> transform) =>
        new(m_rows.Select((row, i) => row.Select((value, j) => transform(value, i, j)).ToArray()).ToArray(), true);

    /// <summary>Gets a new matrix whose columns are <paramref name="transform"/> applied to each column (a copy) with its index.</summary>
    public Matrix<T> TransformByColumn(Func<T[], int, T[]> transform)
    {
        T[][] columns = Enumerable.Range(0, NColumns).Select(column => transform(GetColumn(column), column)).ToArray();
        int rows = columns.Length == 0 ? NRows : columns[0].Length;

        if (columns.Any(column => column.Length != rows))
            throw new InvalidOperationException("Transformed columns must be of equal length.");

        return new Matrix<T>(Enumerable.Range(0, rows).Select(i => columns.Select(column => column[i]).ToArray()).ToArray(), true);
    }

    // Takes the rows as they are (no copy).
    private Matrix(T[][] rows, bool _) => m_rows = rows;
}

/// <summary>
/// The members of a matrix of doubles.
/// </summary>
public static class MatrixExtensions
{
    extension(Matrix<double> matrix)
    {
        /// <summary>Gets the sum of each row.</summary>
        public double[] RowSums => Enumerable.Range(0, matrix.NRows).Select(i => matrix[i].Sum()).ToArray();

        /// <summary>Gets the sum of each column.</summary>
        public double[] ColumnSums => Enumerable.Range(0, matrix.NColumns).Select(j => matrix.GetColumnEnumerable(j).Sum()).ToArray();

        /// <summary>
        /// Gets the least-squares solution x of this · x = <paramref name="values"/>, as a column
        /// (NColumns × 1).
        /// </summary>
        public Matrix<double> GetLeastSquares(double[] values)
        {
            if (values.Length != matrix.NRows)
                throw new ArgumentException($"{values.Length} values for a matrix of {matrix.NRows} rows.", nameof(values));

            double[] solution = DenseMatrix.OfRowArrays(Enumerable.Range(0, matrix.NRows).Select(i => matrix[i]))
                .QR().Solve(DenseVector.OfArray(values)).ToArray();

            return new Matrix<double>(solution, 1);
        }

        /// <summary>Gets the difference of two matrices of equal size, value by value.</summary>
        public static Matrix<double> operator -(Matrix<double> left, Matrix<double> right)
        {
            if (left.NRows != right.NRows || left.NColumns != right.NColumns)
                throw new ArgumentException($"Cannot subtract a {right.NRows}x{right.NColumns} matrix from a {left.NRows}x{left.NColumns} matrix.");

            return left.TransformByValue((value, i, j) => value - right[i][j]);
        }
    }
}
