/*
 * Declares one operation: opening a Stream for a given sha string.
 */
using System.IO;

namespace PrilaLio.Launcher.Core
{
    public interface IBlobSource
    {
        Stream OpenGz(string sha);
    }
}
