/*
 * Defines a SharePoint Boolean field type that carries two extra custom properties: the checkbox
 * caption and the validation error message. Values given to the Text and ErrorMessage setters are
 * kept in per-thread named data slots as well as in the instance. When SharePoint later calls
 * OnAdded or OnUpdated on the same thread, those values are copied from the slots into the field's
 * custom properties and saved with Update(). The slots are then cleared. Reading a property takes
 * the instance value first and falls back to the stored custom property.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace RequiredCheckboxFieldTypeSolution
{
    public class RequiredCheckboxField : SPFieldBoolean
    {
        /// <summary>
        /// Each name is both a thread data slot name and a custom property name, so the two stores
        /// use the same keys.
        /// </summary>
        private const string THREADDATANAME_TEXT = "Text";
        private const string THREADDATANAME_ERRORMESSAGE = "ErrorMessage";

        private string _text;
        private string _errormessage;
        /// <summary>
        /// Set before each Update() call made from OnAdded or OnUpdated; nothing in this class
        /// resets it, so an instance copies from the slots at most once.
        /// </summary>
        private bool _preventUpdate = false;

        public RequiredCheckboxField(SPFieldCollection fields, string fieldName):base(fields, fieldName)
        {
        }

        public RequiredCheckboxField(SPFieldCollection fields, string typeName, string displayName)
            : base(fields, typeName, displayName)
        {
        }

        /// <summary>
        /// Uses named data slots, so any instance on the same thread reads and writes the same slot
        /// for a given name.
        /// </summary>
        protected void SetNamedThreadData(string propertyName, object value)
        {
            System.Threading.Thread.SetData(System.Threading.Thread.GetNamedDataSlot(propertyName), value);
        }

        protected void ClearNamedThreadData(string propertyName)
        {
            System.Threading.Thread.SetData(System.Threading.Thread.GetNamedDataSlot(propertyName), null);
        }

        protected object GetNamedThreadData(string propertyName)
        {
            return System.Threading.Thread.GetData(System.Threading.Thread.GetNamedDataSlot(propertyName));
        }

        public override BaseFieldControl FieldRenderingControl
        {
            get
            {
                // A new control is built on each read and bound to this field through its internal
                // name.
                BaseFieldControl fieldControl = new RequiredCheckboxFieldControl();
                fieldControl.FieldName = InternalName;
                return fieldControl;
            }
        }

        public string Text
        {
            get
            {
                // Only a null cache triggers the lookup; an empty string stays cached and is
                // returned as is.
                if (_text == null)
                {
                    _text = (string)GetCustomProperty(THREADDATANAME_TEXT);
                }

                return _text;
            }
            set
            {
                // Empty or null input becomes null in the thread slot, while the cache keeps the
                // raw value, so "" is cached but null is stored for saving.
                string text = null;
                if (!String.IsNullOrEmpty(value))
                    text = value;
                else
                    text = null;

                _text = value;
                SetNamedThreadData(THREADDATANAME_TEXT, text);
            }
        }

        public string ErrorMessage
        {
            get
            {
                if (_errormessage == null)
                {
                    _errormessage = (string)GetCustomProperty(THREADDATANAME_ERRORMESSAGE);
                }

                return _errormessage;
            }
            set
            {
                string text = null;

                if (!String.IsNullOrEmpty(value))
                    text = value;
                else
                    text = null;

                _errormessage = value;
                SetNamedThreadData(THREADDATANAME_ERRORMESSAGE, text);
            }
        }

        /// <summary>
        /// On a newly added field, copies the staged slot values into custom properties and saves
        /// them. A slot that was never set yields null, which is written as the property.
        /// </summary>
        public override void OnAdded(SPAddFieldOptions op)
        {
            _preventUpdate = true;
            string text = (string)GetNamedThreadData(THREADDATANAME_TEXT);
            SetCustomProperty(THREADDATANAME_TEXT, text);

            string errorMessage = (string)GetNamedThreadData(THREADDATANAME_ERRORMESSAGE);
            SetCustomProperty(THREADDATANAME_ERRORMESSAGE, errorMessage);

            Update();
            // Clearing after the save keeps staged values from reaching a later field added on the
            // same thread.
            ClearNamedThreadData(THREADDATANAME_TEXT);
            ClearNamedThreadData(THREADDATANAME_ERRORMESSAGE);
        }

        public override void OnUpdated()
        {
            // The Update() call inside this block can lead back here; the flag set first stops a
            // second copy.
            if (_preventUpdate == false)
            {
                _preventUpdate = true;
                string text = (string)GetNamedThreadData(THREADDATANAME_TEXT);
                SetCustomProperty(THREADDATANAME_TEXT, text);

                string errorMessage = (string)GetNamedThreadData(THREADDATANAME_ERRORMESSAGE);
                SetCustomProperty(THREADDATANAME_ERRORMESSAGE, errorMessage);

                Update();
                ClearNamedThreadData(THREADDATANAME_TEXT);
                ClearNamedThreadData(THREADDATANAME_ERRORMESSAGE);
            }
        }

        /// <summary>
        /// Returns the stored string unchanged rather than converting it to a Boolean.
        /// </summary>
        public override object GetFieldValue(string value)
        {
            return value;
        }
    }
}
