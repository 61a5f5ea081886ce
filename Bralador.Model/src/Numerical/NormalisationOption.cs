/*
 * A candidate normalisation pairing another star with a method, holding the fit outcome and its
 * figures; Description labels it by star and method name.
 */
namespace Bralador.Model.Numerical
{
    public class NormalisationOption
    {
        public OtherStar Star;
        public NormalisationMethod Method;

        public bool FitSuccess;
        public OccultationEventVerdict Verdict;
        public double Snr;
        public double D;
        public double R;
        public double Wander;

        public string Description
        {
            get { return string.Format("{0}, {1}", Star.Name, LightCurveNormalisation.NameOf(Method)); }
        }
    }
}
