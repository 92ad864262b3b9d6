/*
 * Keeps a running mean of the most recent values, holding them in a linked list plus a running
 * sum; once the window size is passed, each Add drops the oldest value from both.
 */
using System;
using System.Collections.Generic;

namespace Branevan.FileSender.Utils
{
	public class Avarage
	{
		protected double Sum;
		protected LinkedList<double> Items = new LinkedList<double>();
		/// <summary>
		/// The parameterless constructor leaves this at Int32.MaxValue, so the window is
		/// effectively unbounded.
		/// </summary>
		protected int LastItems = Int32.MaxValue;

		public Avarage()
		{ }

		public Avarage(int lastItems)
		{
			LastItems = lastItems;
		}

		public double Avg
		{
			// With no items this is 0.0 / 0, which gives NaN.
			get { return Sum / Items.Count; }
		}

		public int Count
		{
			get { return this.Items.Count; }
		}

		public void Add(double value)
		{
			Items.AddLast(value);
			Sum += value;

			if (Items.Count > LastItems)
			{
				var val = Items.First.Value;
				Items.RemoveFirst();
				Sum -= val;
			}
		}
	}
}
