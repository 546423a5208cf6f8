/*
 * Contract for downloading a named file to a destination path.
 */
using System.Threading.Tasks;


namespace CalValLib;

public interface IFiles
{
    Task DownloadAsync(string destination, string filename);
}
