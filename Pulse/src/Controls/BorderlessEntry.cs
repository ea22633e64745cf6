using Xamarin.Forms;

namespace Pulse.Controls
{
    /// <summary>
    /// An Entry that the platform renderers draw without a border or underline; off those
    /// platforms it is a plain Entry.
    /// </summary>
    public class BorderlessEntry : Entry
    {
    }
}
