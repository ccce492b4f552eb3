/*
 * Pairs an Item in Exact with an integer in More.
 */
using GarraRia.Core.Models;

namespace GarraRia.Views.Dialogs
{
	public class CodeMatch
	{
		public Item Exact { get; set; }
		public int More { get; set; }
	}
}
