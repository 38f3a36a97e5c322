/*
 * Lets an element's children report their kind: text, node or CData.
 */
using System;

namespace beltevik.core
{
	public interface IChild
	{
		childTypes Type { get; }
	}

	public enum childTypes { Text = 0, Node = 1, CData = 2 }
}
