/*
 * ML.NET row shapes: login rows carry eight-float feature vectors, one output holds a five-float
 * projection, and a labeled pair serves a binary classifier.
 */
using Microsoft.ML.Data;
using System;

namespace GardeVioService
{
    public class LoginFeatures
    {
        [VectorType(8)]
        public float[] Features { get; set; }

        public DateTime TimestampDateTime { get; set; }
    }

    public class AnomalyPrediction
    {
        /// <summary>
        /// Reads the output column named Features into Projected, so the length must be five.
        /// </summary>
        [ColumnName("Features")]
        [VectorType(5)]
        public float[] Projected { get; set; }
    }

    public class GbtInput
    {
        [VectorType(8)]
        public float[] Features { get; set; }
        public bool Label { get; set; }
    }

    public class GbtOutput
    {
        public bool PredictedLabel { get; set; }
        public float Probability { get; set; }
    }
}
