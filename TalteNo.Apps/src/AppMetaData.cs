/*
 * Immutable app metadata: an AppInfo plus an immutable array of entries that each pair a path with
 * a version id. Both parts go through Arg.IsValid, then Validate, before the properties are
 * assigned and IsValid is set. ModifyInfo and ModifyEntries return new values built through the
 * same constructor.
 */
using TalteNo.Core.CSharp;

namespace TalteNo.Apps
{
    public struct AppMetaData : IValidatedStruct
    {
        /// <summary>
        /// Places no constraints of its own; for example, two entries with the same path are not
        /// rejected here.
        /// </summary>
        public static string Validate(AppInfo info, ImmutableArray<AppMetaDataEntry> entries)
        {
            return null;
        }

        public AppInfo Info { get; }
        public ImmutableArray<AppMetaDataEntry> Entries { get; }

        public bool IsValid { get; }

        public AppMetaData(AppInfo info, ImmutableArray<AppMetaDataEntry> entries)
        {
            // Clears all fields first, so IsValid stays false if a check throws.
            this = default(AppMetaData);

            Arg.IsValid(info, nameof(info));
            Arg.IsValid(entries, nameof(entries));

            {
                string validationError = Validate(info, entries);
                if (validationError != null)
                {
                    throw new ValidationFailed(validationError);
                }
            }
            Info = info;
            Entries = entries;
            IsValid = true;
        }

        public AppMetaData ModifyInfo(AppInfo newInfo)
        {
            return new AppMetaData(newInfo, Entries);
        }

        public AppMetaData ModifyEntries(ImmutableArray<AppMetaDataEntry> newEntries)
        {
            return new AppMetaData(Info, newEntries);
        }

        public override string ToString()
        {
            // Entries is interpolated whole, so its text is whatever ImmutableArray's own ToString
            // produces.
            return "{"+$"\"Info\" = {Info}, \"Entries\" = {Entries}"+"}";
        }
    }
}
