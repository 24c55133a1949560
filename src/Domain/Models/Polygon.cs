/*
 * Polygon read from and written as text of the form "((x1,y1),(x2,y2),...)". The constructor
 * parses the string into Points through Point's own parser, and ToString joins each point's text
 * and wraps the list in one more pair of parentheses, giving the same shape back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace LorveNo.Domain.Models
{
    public class Polygon
    {
        #region Properties
        public ICollection<Point> Points { get; set; }
        #endregion

        #region Constructors
        public Polygon(string strPoints)
        {
            ParsePoints(strPoints);
        }
        #endregion

        #region Methods - Private
        private void ParsePoints(string strPoints)
        {
            // Null input, or a string of four characters or fewer, is ignored and leaves Points
            // null.
            if (strPoints != null && strPoints.Count() > 4)
            {
                int tam = strPoints.Count();
                // The text must start with "((" and end with "))"; otherwise Points also stays
                // null.
                if (strPoints.Substring(0, 2).Equals("((") && strPoints.Substring(tam - 2, 2).Equals("))"))
                {
                    // Drops two characters at each end, then splits at each "),(": for
                    // "((1,2),(3,4))" the inner "1,2),(3,4" yields "1,2" and "3,4"; "&&&" has no
                    // regex metacharacters, so Regex.Split behaves like a plain split here.
                    string[] words = Regex.Split(strPoints.Substring(2, tam - 4).Replace("),(", "&&&"), "&&&");
                    this.Points = new List<Point>();
                    foreach (string word in words)
                    {
                        Point point = new Point(word);
                        Points.Add(point);
                    }
                }
            }
        }
        #endregion

        #region Methods - Public
        public override string ToString()
        {
            string pointLine = "";
            // Points must be set; an empty list gives an empty string.
            if (this.Points.Count > 0)
            {
                StringBuilder strPointsStringBuilder = new StringBuilder();
                foreach (var point in this.Points)
                {
                    strPointsStringBuilder.Append(point.ToString()).Append(",");
                }

                // Drops the trailing comma and wraps the list, so points (1,2) and (3,4) give
                // "((1,2),(3,4))".
                pointLine = string.Format("({0})", strPointsStringBuilder.ToString().Substring(0, strPointsStringBuilder.Length - 1));
            }

            return pointLine;
        }
        #endregion
    }
}
