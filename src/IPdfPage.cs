/*
 * Declares a disposable page that exposes its content as a System.Drawing Bitmap.
 */
using System.Drawing;

namespace Mivolix.IO.Imaging {
	public interface IPdfPage : System.IDisposable {
		
		Bitmap Bitmap { get; }
	}
}
