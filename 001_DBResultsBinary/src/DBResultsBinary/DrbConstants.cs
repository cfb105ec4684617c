using System;

namespace DBResultsBinary
{
    public static class DrbConstants
    {
        /// <summary>
        /// LatestVersion, MaxVersion and LatestVersionStr must change together with both offset
        /// tables.
        /// </summary>
        public static readonly int LatestVersion = 4;
        private const int MaxVersion = 4;
        public static readonly string LatestVersionStr = "004";
        private const int FirstVersionWithFrequencyBlocks = 1;
        private const int FirstVersionWithDstBlocks = 2;

        public static readonly int HeaderTag = 777143638;
        public static readonly int Empty = 0;


        /// <summary>
        /// Indexed by version minus one, so entry 0 is version 1; a new version needs a new entry
        /// here.
        /// </summary>
        private static readonly int[] OffsetFrequencyBlocks = { 0, 12, 12, 12 };

        /// <summary>
        /// Entry 0 belongs to version 1, which has no DST blocks and is rejected before lookup.
        /// </summary>
        private static readonly int[] OffsetDstBlocks = { 0, 60, 68, 68 };

        /// <summary>
        /// Gets the size of the offset for frequency block.
        /// Uses the latest version of the drb file
        /// </summary>
        /// <returns>
        /// The size of the frequency block for the latest drb file.
        /// </returns>
        public static int GetOffsetForFrequencyBlock()
        {
            return GetOffsetForFrequencyBlock(LatestVersion);
        }

        /// <summary>
        /// Gets the size of the offset for frequency block.
        /// Uses a specified version of the drb file
        /// </summary>
        /// <param name="version">
        /// The version of the drb file.
        /// </param>
        /// <returns>
        /// The size of the frequency block for the specified version.
        /// </returns>
        public static int GetOffsetForFrequencyBlock(int version)
        {
            // Versions 1 to 4 pass; anything else would index outside the table, so it throws
            // instead.
            if (version < FirstVersionWithFrequencyBlocks || version > MaxVersion)
            {
                throw new Exception("DrbConstants : GetOffsetForFrequencyBlock : Bad DRB version");
            }

            // For example, version 3 reads index 2 and returns 12.
            return OffsetFrequencyBlocks[version - 1];
        }

        /// <summary>
        /// Gets the offset for the DST block for a specified version of the drb file.
        /// </summary>
        /// <param name="version">
        /// The version.
        /// </param>
        /// <returns>
        /// The offset for the DST block.
        /// </returns>
        /// <exception cref="Exception">
        /// Thrown if DRB version is bad
        /// </exception>
        public static long GetOffsetForDstBlock(int version)
        {
            // DST blocks start at version 2, so version 1 throws even though the table has a slot
            // for it.
            if (version < FirstVersionWithDstBlocks || version > MaxVersion)
            {
                throw new Exception("DrbConstants : GetOffsetForDstBlock : Bad DRB version");
            }

            // For example, version 2 returns 60, while a version 1 slot would give 0.
            return OffsetDstBlocks[version - 1];
        }
    }
}
