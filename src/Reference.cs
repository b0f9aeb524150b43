/*
 * Wraps a single mutable integer identifier set through the constructor.
 */
namespace Mivolix.IO.Imaging {
	public class Reference {
		public Reference(int refId) {
			ReferenceId = refId;
		}
		
		public int ReferenceId { get; set; }
	}
}
