namespace Bralador.Model.Numerical
{
    /// <summary>
    /// How the flux of a stretch of the light curve is summarised. Mean is the default.
    /// </summary>
    public enum FluxStatistic
    {
        Mean = 0,
        Median = 1
    }
}
