using System.Collections.Generic;
using System.Runtime.InteropServices.Marshalling;
using DisplayController.Dial.LayoutItems;

namespace DisplayController.Dial
{
    /// <summary>
    /// The BarItem class defines all the properties of the display-bar that can be altered.
    /// </summary>
    public record Dial_BarStateItem
    {
        /// <summary>
        /// Percent values are stored as given; no range is enforced here.
        /// </summary>
        private float _mainBarPercent;
        private bool _leftIconIsOn;
        private bool _rightIconIsOn;
        private int _value;
        /// <summary>
        /// String fields stay null until set; nothing here substitutes a default.
        /// </summary>
        private string _valueText;
        private bool _panBarShow;
        private float _subBarPercent;
        private bool _volBarShow;
        private bool _mainBarShow;
        private bool _mainPanBarShow;
        private string _title;
        /// <summary>
        /// As record members, these fields drive value equality. The list compares by reference, so
        /// two states holding equal variables in different lists are unequal, and a with-copy
        /// shares the same list.
        /// </summary>
        private List<LayoutObject> _customVariables;

        /// <summary>
        /// Gets or sets how the main bar should fill
        /// </summary>
        public float MainBarPercent { get => _mainBarPercent; set => _mainBarPercent = value; }
        /// <summary>
        /// Gets or sets whether the main bar left icon should be lit
        /// </summary>
        public bool LeftIcon_StateIsOn { get => _leftIconIsOn; set => _leftIconIsOn = value; }
        /// <summary>
        /// Gets or sets whether the main bar right icon should be lit
        /// </summary>
        public bool RightIcon_StateIsOn { get => _rightIconIsOn; set => _rightIconIsOn = value; }
        /// <summary>
        /// Gets or sets the value. This related to 0..100 but has no significance other than a general value to be displayed as text.
        /// </summary>
        public int Value { get => _value; set => _value = value; }
        /// <summary>
        /// Gets or sets the main text
        /// </summary>
        public string ValueText { get => _valueText; set => _valueText = value; }
        /// <summary>
        /// Gets or sets whether the pan bar should be shown
        /// </summary>
        public bool PanBar_Show { get => _panBarShow; set => _panBarShow = value; }
        /// <summary>
        /// Gets or sets how the sub bar should fill
        /// </summary>
        public float SubBarPercent { get => _subBarPercent; set => _subBarPercent = value; }
        /// <summary>
        /// Gets or sets whether the volume bar should be shown
        /// </summary>
        public bool VolBar_Show { get => _volBarShow; set => _volBarShow = value; }
        /// <summary>
        /// Gets or sets whether the Main Bar should be shown
        /// </summary>
        public bool MainBar_Show { get => _mainBarShow; set => _mainBarShow = value; }
        /// <summary>
        /// Gets or sets whether the Main Pan Bar should be shown
        /// </summary>
        public bool MainPanBar_Show { get => _mainPanBarShow; set => _mainPanBarShow = value; }
        /// <summary>
        /// Gets or sets the title
        /// </summary>
        public string title { get => _title; set => _title = value; }

        /// <summary>
        /// Gets or sets the custom layout variables. Use this to swap the Icon SVG's with new resources.
        /// </summary>
        public List<LayoutObject> CustomVariables { get => _customVariables; set => _customVariables = value; }

        public Dial_BarStateItem()
        {
            // Starts empty so variables can be added at once; the setter can still replace it with
            // null.
            _customVariables = new List<LayoutObject>();
        }
    }
}
