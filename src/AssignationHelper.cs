/*
 * Links a radar bitmap to a spatial grid. Grid cells whose vertex bounding box overlaps the
 * bitmap's projected extent are kept as candidates. Each candidate's polygon is drawn on a blank
 * bitmap of the same size and projection. The result counts how many of the radar bitmap's
 * non-zero pixels fall inside the drawn polygon, giving one PixelAssignation per candidate cell.
 */
using FendaVia.Em2s;
using FendaVia.Influx.Spatial;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Linq;

namespace FendaVia.Influx.Hydrology;

public class AssignationHelper
{
    public static List<PixelAssignation> SetRadarAssignation(ProjectedBitmap bitmap, SpatialGridInflux spatialGrid)
    {
        var assignations = new List<PixelAssignation>();
        // The extent is offset plus ratio times pixel count. For example, a HorizontalRatio of
        // 0.01, a width of 500 and an offset of 2.0 give west 2.0 and east 7.0.
        var east = (bitmap.HorizontalRatio * bitmap.Bitmap.Width) + bitmap.HorizontalOffset;
        var west = bitmap.HorizontalOffset;
        var north = (bitmap.VerticalRatio * bitmap.Bitmap.Height) + bitmap.VerticalOffset;
        var south = bitmap.VerticalOffset;
        foreach (var pixel in spatialGrid.Cells
            .Where(e =>
            e.Vertices.Min(a => a.Longitude) <= east
            && e.Vertices.Min(a => a.Latitude) <= north
            && e.Vertices.Max(a => a.Longitude) >= west
            && e.Vertices.Max(a => a.Latitude) >= south))
        {
            var ratio = RadarCoveredSurfaceByBitmapDetection(pixel.Vertices.ToList(), bitmap);
            assignations.Add(new PixelAssignation(pixel.Row, pixel.Column, ratio));
        }
        return assignations;
    }

    private static double RadarCoveredSurfaceByBitmapDetection(List<Location> pixelVertices, ProjectedBitmap bitmap)
    {
        var totalSurfaceToCover = 0.0;
        var surfaceCoveredtotal = 0;
        // A fresh blank bitmap is made for every candidate cell, and the whole radar bitmap is
        // scanned again for each one.
        using (var dummy = new Bitmap(bitmap.Bitmap.Width, bitmap.Bitmap.Height))
        using (var detectionBitmap = new ProjectedBitmap(dummy, bitmap.HorizontalRatio, bitmap.HorizontalOffset, bitmap.VerticalRatio, bitmap.VerticalOffset))
        {
            BitmapHelper.DrawPolygonOnMap(pixelVertices, detectionBitmap);
            for (var i = 0; i < bitmap.Bitmap.Width; i++)
            {
                for (var j = 0; j < bitmap.Bitmap.Height; j++)
                {
                    var color = bitmap.Bitmap.GetPixel(i, j);
                    if (color.ToArgb() != 0)
                    {
                        // Only pixels with a non-zero ARGB value count toward the denominator. The
                        // ratio is therefore a share of the radar's set pixels, not of the cell's
                        // area.
                        totalSurfaceToCover++;
                        if (detectionBitmap.Bitmap.GetPixel(i, j).ToArgb() != 0)
                        {
                            surfaceCoveredtotal++;
                        }
                    }
                }
            }
        }
        // If either count is zero the method returns 0, so it never divides by zero.
        if (surfaceCoveredtotal == 0 || totalSurfaceToCover == 0)
        {
            return 0;
        }
        // An int divided by a double gives a fractional result. For example, 50 covered out of 200
        // set pixels gives 0.25.
        return surfaceCoveredtotal / totalSurfaceToCover;
    }

    /// <summary>
    /// Converts degrees to radians; for example, 180 becomes π.
    /// </summary>
    [SuppressMessage("Minor Code Smell", "S1144:Unused private types or members should be removed", Justification = "Kept intentionnaly")]
    private static double DegToRad(double value)
    {
        return value * Math.PI / 180;
    }
}
