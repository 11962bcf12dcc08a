/*
 * Declares an empty internal sealed class with no members or state.
 */
using System.Windows.Forms;

namespace DesktopIconRepairTool
{
    internal sealed class MainFormUpdateCodeFile
    {
    }
}
