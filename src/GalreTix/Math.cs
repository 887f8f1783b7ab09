/*
 * Static helpers over System.Math, plus a sum of two numeric strings.
 */
using System;

namespace GalreTix
{
    class Math
    {
        /// <summary>
        /// System.Math.Round defaults to round-half-to-even, so Round(2.5) gives 2.
        /// </summary>
        public static double Round(double value, int digits = 0)
        {
            return System.Math.Round(value, digits);
        }

        public static double Ceiling(double value)
        {
            return System.Math.Ceiling(value);
        }

        /// <summary>
        /// An empty or null operand counts as 0, and two empty operands return null: Add("", "2.5")
        /// gives "2.5". Parsing and output use the current culture.
        /// </summary>
        public static string Add(string valStr1,string valStr2)
        {
            double valDbl1 = 0;
            double valDbl2 = 0;
            double total = 0;

            if (string.IsNullOrEmpty(valStr1))
            {
                if (string.IsNullOrEmpty(valStr2))
                {
                    return null;
                }
            }
            else
            {
                valDbl1 = Convert.ToDouble(valStr1);
            }
            
            if (!string.IsNullOrEmpty(valStr2))
            {
                valDbl2 = Convert.ToDouble(valStr2);
            }

            total = valDbl1 + valDbl2;
            return total.ToString();
        }
    }
}
