/*
 * Extension methods that copy one column or one row of a rectangular two-dimensional array into a
 * new one-dimensional array. Both return null instead of throwing when the array is null or the
 * index is outside its bounds. For a 3-by-2 array, GetColumn(1) gives three cells and GetColumn(2)
 * gives null.
 */
namespace GalreTix.Utils
{
    public static class UtilExtensions
    {
        public static T[] GetColumn<T>(this T[,] tarray, int colIndex = 0)
        {
            if(tarray == null)
            {
                return null;
            }

            int rCount = tarray.GetLength(0);
            int cCount = tarray.GetLength(1);

            if(colIndex >= cCount)
            {
                return null;
            }

            if(colIndex < 0)
            {
                return null;
            }

            T[] colSet = new T[rCount];

            for(int i = 0; i < rCount; i++)
            {
                colSet[i] = tarray[i, colIndex];
            }

            return colSet;
        }

        /// <summary>
        /// Returns the cells of the single row at rowIndex, in column order.
        /// </summary>
        public static T[] GetRows<T>(this T[,] tarray, int rowIndex = 0)
        {
            if (tarray == null)
            {
                return null;
            }

            int rCount = tarray.GetLength(0);
            int cCount = tarray.GetLength(1);

            if (rowIndex >= rCount)
            {
                return null;
            }

            if (rowIndex < 0)
            {
                return null;
            }

            T[] colSet = new T[cCount];

            for (int column = 0; column < cCount; column++)
            {
                colSet[column] = tarray[rowIndex, column];
            }

            return colSet;
        }
    }
}
