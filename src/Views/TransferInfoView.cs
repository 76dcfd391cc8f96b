/*
 * Declares two routing effects that attach the platform effects registered under the ids
 * FTPRush.NoShiftEffect and FTPRush.TintColorEffect.
 */
using Xamarin.Forms;

namespace FTPRush.Views
{
    public class NoShiftEffect : RoutingEffect
    {
        public NoShiftEffect() : base("FTPRush.NoShiftEffect")
        {

        }
    }

    public class TintColorEffect:RoutingEffect
    {
        public TintColorEffect() : base("FTPRush.TintColorEffect")
        {

        }
    }
}
