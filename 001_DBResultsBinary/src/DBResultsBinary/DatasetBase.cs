using UtilityClasses;

namespace DBResultsBinary
{
    public class DatasetBase
    {
        private IntervalDate _endDate;
        private IntervalDate _dstStartDate;
        private IntervalDate _dstEndDate;

        public long Offset { get; set; }
        public IntervalDate StartDate { get; set; }

        /// <summary>
        /// Use a private backing field to wrap the end year accessors
        /// This allows us to return a null which helps with some validation 
        /// later on
        /// </summary>
        public IntervalDate EndDate
        {
            get
            {
                // A Month equal to this marker means not set, and reads as null like a missing
                // value.
                if (_endDate == null ||
                    _endDate.Month == 1162167621L)
                {
                    return null;
                }

                return _endDate;
            }
            // The raw value is stored even when it holds the marker; only the getter maps it to
            // null.
            set => _endDate = value;
        }

        /// <summary>
        /// Use a private backing field to wrap the DST start year accessors
        /// This allows us to return a null which helps with some validation 
        /// later on
        /// </summary>
        public IntervalDate DstStartDate
        {
            get
            {
                // Marker Month for an unset DST start; callers see null.
                if (_dstStartDate == null ||
                    _dstStartDate.Month == 3520188881L)
                {
                    return null;
                }

                return _dstStartDate;
            }
            set => _dstStartDate = value;
        }

        /// <summary>
        /// Use a private backing field to wrap the DST end year accessors
        /// This allows us to return a null which helps with some validation 
        /// later on
        /// </summary>
        public IntervalDate DstEndDate
        {
            get
            {
                // Marker Month for an unset DST end; callers see null.
                if (_dstEndDate == null ||
                    _dstEndDate.Month == 3537031890L)
                {
                    return null;
                }

                return _dstEndDate;
            }
            set => _dstEndDate = value;
        }

        public int IntervalCount { get; set; }

        public virtual int ResultVariableCount { get; set; }

        public virtual bool IsRequired { get; set; }
    }
}
