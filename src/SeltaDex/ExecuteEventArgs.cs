/*
 * Event data carrying the categories, properties and materials models, which only this assembly
 * can set.
 */
using System;

namespace SeltaDex
{
    public class ExecuteEventArgs:EventArgs
    {
        public SeltaDex.Models.CategoriesModel Categories { get; internal set; }
        public SeltaDex.Models.PropertiesModel Properties { get; internal set; }
        public SeltaDex.Models.MaterialsModel Materials { get; internal set; } 
    }
}
