/*
 * Two-coordinate point that reads and writes the text form "(x,y)". The string constructor runs
 * Parse, which strips the parentheses and splits on the comma, and ToString writes the same shape
 * with the invariant culture. Polygon builds its points by passing each piece of a longer string
 * to this parser.
 */
using System;
using System.Globalization;
using System.Linq;

namespace LorveNo.Domain.Models
{
    public class Point
    {
        #region Properties
        public double X { get; set; }
        public double Y { get; set; }
        #endregion

        #region Constructors
        public Point() { }
        public Point(string strPoint)
        {
            Parse(strPoint);
        }
        #endregion

        #region Methods - Private
        private void Parse(string strPoint)
        {
            // Removes every parenthesis, so "(1.5,2)" and "1.5,2" parse alike.
            if (strPoint.Contains(')'))
            {
                strPoint = strPoint.Replace(")", string.Empty);
            }

            if (strPoint.Contains('('))
            {
                strPoint = strPoint.Replace("(", string.Empty);
            }

            // A fixed '.' decimal separator keeps parsing independent of the thread's culture, so
            // "1.5" reads as 1.5 even where the culture uses a comma.
            NumberFormatInfo nfi = new NumberFormatInfo();
            nfi.NumberDecimalSeparator = ".";
            nfi.NumberGroupSeparator = ",";

            if (strPoint != null && strPoint.Contains(","))
            {
                string[] arrX_Y = strPoint.Split(',');
                // Only exactly two parts are accepted; if there is more than one comma, X and Y
                // stay 0. For example, "(3.5,-2)" gives X 3.5 and Y -2.
                if (arrX_Y.Count() == 2)
                {
                    this.X = Convert.ToDouble(arrX_Y[0], nfi);
                    this.Y = Convert.ToDouble(arrX_Y[1], nfi);
                }
            }
        }
        #endregion

        #region Methods - Public

        /// <summary>
        /// Writes with the invariant culture, so '.' is always the decimal mark and Parse
        /// can read the text back.
        /// </summary>
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0},{1})", this.X, this.Y);
        }
        #endregion
    }
}
