/*
 * Declares highlight and selection interfaces, each a state flag plus Show and Hide; a class
 * implementing both shares one Show and Hide unless it implements them explicitly.
 */
using UnityEngine;

namespace Walkthrough2D
{
	public interface IHighlight
	{
		bool isHighlighted{ get; }
		void Show();
		void Hide();
	}

	public interface ISelect
	{
		bool isSelected{ get; }
		void Show();
		void Hide();
	}
}
