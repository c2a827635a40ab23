/*
 * Keeps at most one Live window: ShowSingleton builds it once, then reshows and focuses it on each
 * call.
 */
using NinjaTrader.Gui.Tools;

namespace ObneTix.Souji.AddOns
{
    /// <summary>Singleton ObneTix Live window - one LiveView, reshown.</summary>
    public sealed class LiveWindow : NTWindow
    {
        private static LiveWindow _singleton;

        public static void ShowSingleton()
        {
            if (_singleton == null)
            {
                _singleton = new LiveWindow();
                // Clearing the field on close makes the next call build a fresh window instead of
                // reshowing a closed one.
                _singleton.Closed += (_, __) => _singleton = null;
            }
            _singleton.Show();
            _singleton.Activate();
        }

        private LiveWindow()
        {
            Caption = "ObneTix Souji - Live";
            Width = 720;
            Height = 560;
            Content = new LiveView();
        }
    }
}
