/*
 * Holds an ordered, growable list of arbitrary objects, read by index or by enumeration.
 */
using System.Collections.Generic;

namespace Mivolix.IO.Imaging {
	public class PDFArray {
		List<object> list = new List<object>();
		
		/// <summary>
		/// Items is lazy, so calling Add while enumerating makes the List throw.
		/// </summary>
		public IEnumerable<object> Items {
			get {
				foreach(var i in list) {
					yield return i;
				}
			}
		}
		
		public int Count {
			get {
				return list.Count;
			}
		}
		
        public object GetItem(int index) {
			return list[index];
		}
		
		public void Add(object o) {
			list.Add(o);
		}
	}
}
