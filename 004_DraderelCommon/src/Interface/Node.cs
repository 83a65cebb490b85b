using System;
using System.Collections.Generic;

namespace Draderel.Interface
{
	/// <summary>
	/// A node of a tree, e.g. of categories.
	/// </summary>
	public class Node<T>
	{
		public Node(T value)
		{
			Value = value;
		}

		public T Value { get; }

		public List<Node<T>> Children { get; } = new List<Node<T>>();

		/// <summary>
		/// Calls onValue for this node's value and then, depth first, for the values of all nodes
		/// below it, children in their order.
		/// </summary>
		public void Visit(Action<T> onValue)
		{
			onValue(Value);
			foreach (var child in Children)
			{
				child.Visit(onValue);
			}
		}
	}
}
