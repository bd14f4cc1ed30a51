/*
 * Defines a comment plugin that also supplies a titled control, along with the side it prefers to
 * dock on.
 */
using System.Windows.Forms;
using PikiTTS.Models;

namespace PikiTTS.Plugins;

public interface IDockPlugin : ICommentPlugin
{
    string DockTitle { get; }
    DockStyle PreferredDock { get; }
    Control CreateDockControl();
}
