/*
 * Holds the drop-down choices and the current selections for a channel's type and trigger mode,
 * and derives the unit label for the hold field from the selected type. The constructor fills both
 * lists from enum descriptions and then sets the defaults. Selecting a type blanks
 * HoldPositionText, and that setter replaces the blank with a unit label.
 */
using System.Collections.Generic;
using RensaTo.Interface.ATS;
using RensaTo.Utils;

namespace RensaTo.GUI.ViewModels
{
    public class ChannelSettingsGroupViewModel : BaseViewModel
    {
        #region propertyFields

        private List<string> _channelTypes;

        private string _chanType;
        private List<string> _channelModes;
        private string _chanMode;
        private string _holdPositionText;

        #endregion

        #region properties

        //Lists with possible channel types and trigger modes, used to populate drop-downs on view.
        public List<string> ChannelTypes
        {
            get { return _channelTypes; }
            set { SetProperty(ref _channelTypes, value); }
        }

        public List<string> ChannelModes
        {
            get { return _channelModes; }
            set { SetProperty(ref _channelModes, value); }
        }

        //Currently selected channel type and trigger mode which gets bound to this.
        public string ChanType
        {
            get { return _chanType; }
            set
            {
                SetProperty(ref _chanType, value);
                // Passing "" instead of a label makes the HoldPositionText setter recompute the
                // unit for the new type; without it the label would keep the previous type's unit.
                HoldPositionText = "";
            }
        }

        public string ChanMode
        {
            get { return _chanMode; }
            set { SetProperty(ref _chanMode, value); }
        }

        public string HoldPositionText
        {
            get { return _holdPositionText; }
            set
            {
                // Only an empty string is replaced, so any other text a caller sets is stored
                // unchanged and overrides the derived label.
                if (value == "")
                {
                    // The comparison is on description strings, so ChanType must hold a
                    // description exactly as Enum<ChannelType> produces it, like the entries of
                    // ChannelTypes.
                    if (ChanType == Enum<ChannelType>.GetEnumDescription(ChannelType.Input)
                        || ChanType == Enum<ChannelType>.GetEnumDescription(ChannelType.InputExtSafety)
                        || ChanType == Enum<ChannelType>.GetEnumDescription(ChannelType.OutputStatus))
                    {
                        //microseconds
                        value = "Hold (ɥs):";
                    }
                    else
                    {
                        //degrees
                        value = "Hold (deg):";
                    }
                }
                SetProperty(ref _holdPositionText, value);
            }
        }

        #endregion

        public ChannelSettingsGroupViewModel()
        {            
            var channelTypes = new List<string>();
            channelTypes.AddRange(Enum<ChannelType>.GetEnumDescriptions());
            ChannelTypes = channelTypes;
            var channelModes = new List<string>();
            channelModes.AddRange(Enum<TriggerType>.GetEnumDescriptions());
            ChannelModes = channelModes;
            // Setting ChanType here also initialises the hold label; None is not one of the three
            // types listed above, so it starts as "Hold (deg):".
            ChanType = Enum<ChannelType>.GetEnumDescription(ChannelType.None);
            ChanMode = Enum<TriggerType>.GetEnumDescription(TriggerType.PWM);
        }

        

    }
}
