/*
 * A UI Toolkit button that applies the shared control styles and the standard button classes, with
 * a UXML flag for the compact class.
 */
using UnityEngine.UIElements;

namespace BrineTix.UI
{
	[UxmlElement]
	public partial class StandardButton : Button
	{
		[UxmlAttribute]
		public bool compact
		{
			get => ClassListContains("rg-button--compact");
			set => EnableInClassList("rg-button--compact", value);
		}

		public StandardButton()
		{
			ControlStyles.Apply(this);
			AddToClassList("rg-button");
			AddToClassList("rg-button--standard");
		}
	}
}
