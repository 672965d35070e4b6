// Stand-in for the FlyleafLib media library, which no package registry here serves: the WPF element
// a player draws into. With no decoder behind it, it shows only its background.
using System.Windows.Controls;

namespace FlyleafLib.Controls.WPF;

public sealed class FlyleafHost : ContentControl, IDisposable
{
    public MediaPlayer.Player? Player { get; set; }

    public void Dispose() => Player = null;
}
