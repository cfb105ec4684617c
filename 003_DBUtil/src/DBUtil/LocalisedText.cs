using System.Collections.Generic;
using Microsoft.Win32;

namespace DBUtil
{
    // Class to encapsulate localised text, i.e. text (tooltips, labels...) in the appropriate
    // alternate language for SyraTix.
    //
    // Uses base class to implement most functionality.
    public class LocalisedText : LocalisedBase
    {
        #region Class variables
        private static LocalisedText   _current;
        #endregion
		
	    #region Represent LocalisedBase properties
        protected sealed override Dictionary<string, LocalisationIndexEntry> Index { get; set; }
        #endregion

        #region Public methods 
        public LocalisedText()
        {
            // Every construction replaces Current, so the most recently created instance is the
            // shared one.
            _current           = this;
            LocalisationType   = "LocalisedText";
            Index              = new Dictionary<string, LocalisationIndexEntry>();
        }
		
        /// <summary>
        /// Created on first access when no instance exists yet.
        /// </summary>
        public static LocalisedText Current => _current ?? (_current = new LocalisedText());

        #endregion //  Public Methods

    }
}
