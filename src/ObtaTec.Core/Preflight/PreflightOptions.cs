namespace ObtaTec.Core.Preflight
{
    /// <summary>Limiares do preflight (tamanho de página esperado, tolerância, trabalhos longos).</summary>
    public sealed class PreflightOptions
    {
        /// <summary>
        /// Defaults are A4 portrait, 210 × 297 mm, with a 3 mm tolerance.
        /// </summary>
        public double ExpectedWidthMm { get; set; } = 210;
        public double ExpectedHeightMm { get; set; } = 297;
        public double ToleranceMm { get; set; } = 3;
        public int LongJobPageThreshold { get; set; } = 200;
        public bool WarnBookletPadding { get; set; } = true;
    }
}
