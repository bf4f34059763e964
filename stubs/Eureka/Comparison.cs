// Stand-in for the simulation host's library (namespace Eureka), which can't be had here:
// the stock-vs-design comparison works on the deviations that the project file gives each shape.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Eureka
{
    public class MachinedStockVsDesignModelComparison
    {
        private double[] mColouring = new double[0];

        // Colour levels only: nothing is drawn here.
        public void CreateLevels(int levelsBelow, int levelsAbove, double step)
        {
        }

        public bool CompareColoringDesignModel(Shape design, Shape stock)
        {
            return Colour(design);
        }

        public bool CompareColoringStock(Shape design, Shape stock)
        {
            return Colour(stock);
        }

        public int CheckLevels(double from, double to)
        {
            return InRange(from, to).Count();
        }

        // An ASCII STL with a placeholder triangle for each face whose deviation lies in [from, to].
        public bool ExportLevels(double from, double to, string file)
        {
            StringBuilder stl = new StringBuilder("solid levels\n");
            int face = 0;
            foreach (double deviation in InRange(from, to))
            {
                stl.Append(FormattableString.Invariant(
                    $"facet normal 0 0 1\nouter loop\nvertex {face} 0 {deviation}\nvertex {face + 1} 0 {deviation}\nvertex {face} 1 {deviation}\nendloop\nendfacet\n"));
                face++;
            }
            stl.Append("endsolid levels\n");
            try
            {
                File.WriteAllText(file, stl.ToString());
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return false;
            }
        }

        public void Exit()
        {
            mColouring = new double[0];
        }

        private bool Colour(Shape shape)
        {
            mColouring = shape.Deviations;
            return mColouring.Length > 0;
        }

        private IEnumerable<double> InRange(double from, double to)
        {
            return mColouring.Where(d => d >= from && d <= to);
        }
    }
}
