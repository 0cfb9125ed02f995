using System.Collections.Generic;
using System.Linq;

static class SequenceHelper
{
	//
	//	The only item of the sequence, or the default when it is empty.
	//

	public static T SingleOrDefault<T> (IEnumerable<T> items)
	{
		return Enumerable.SingleOrDefault (items);
	}
}
