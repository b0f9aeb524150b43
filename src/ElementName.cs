/*
 * Wraps a single mutable string, stored as passed to the constructor.
 */
namespace Mivolix.IO.Imaging {
	public class ElementName {
		public ElementName(string name) {
			Value = name;
		}
		
		public string Value { get; set; }
	}
}
