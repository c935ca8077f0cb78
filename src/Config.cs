/*
 * Holds the compile-time constants for the app: identifiers for its install folder, data folder,
 * shortcut, uninstall entry and package, the executable name, a salt, a server address, two base64
 * key strings, and the captions and about text it shows. Because they are const, each value is
 * compiled into every place that uses it, so a change only takes effect after a rebuild.
 */
namespace ElreRio
{
    internal static class Config
    {
        public const string AppCode = "school";
        public const string Title = "RalveRix School";
        public const string Server = "https://activation.example";
        public const string Salt = "gx-school-device-v1";
        public const string ExeName = "RalveRix School.exe";
        public const string InstallDir = "gx-school";
        public const string DataDir = "RalveRix School";
        public const string ShortcutName = "RalveRix School";
        public const string UninstallKey = "gx-school";
        public const string PkgName = "gX-School";
        /// <summary>
        /// LeasePublic and ReleasePublic are kept as base64 text, so any replacement value must
        /// still be valid base64 for the code that reads it.
        /// </summary>
        public const string LeasePublic = "MCowBQYDK2VwAyEAvKsNmrhRtivz1vLUehS5nJrjEALc998EosJT8QQnb1c=";
        public const string ReleasePublic = "MCowBQYDK2VwAyEAn6E206YGFB4XGvnuLFBIoa0NKBzTq+PuL0p0hnXRRWw=";
        /// <summary>
        /// One pipe-delimited string holding eight captions, so no single caption may itself
        /// contain '|'.
        /// </summary>
        public const string Captions =
            "Dashboard and set-up checklist|Student list|Houses|Mentor-mentee|School set-up|Import and export|Reports|Backup";
        /// <summary>
        /// Lines are joined with "\r\n", and a doubled pair leaves a blank line between paragraphs.
        /// </summary>
        public const string About =
            "RalveRix School" + "\r\n" + "\r\n" +
            "School records on your own computer: students, staff, houses and mentor-mentee." + "\r\n" + "\r\n" +
            "- Student records with photo and all details; move, mark as left, undo." + "\r\n" +
            "- Staff, houses with house masters, mentor-mentee allocation." + "\r\n" +
            "- Bring in your own school Excel file in any layout; reports as PDF or Excel." + "\r\n" +
            "- House Master Register for EMRS, backups, year rollover and user roles." + "\r\n" +
            "- Works offline; all data encrypted on your own computer." + "\r\n" + "\r\n" +
            "About this software" + "\r\n" +
            "It is tested by us before release. It is an independent tool made to help teachers with their day-to-day work, and is not an official product of any department or organisation." + "\r\n" + "\r\n" +
            "Your school's data (student, staff and house records) stays on your own computer, encrypted. We do not collect or store it. Only licence details (school name, licence code and a computer identifier) are exchanged with our licence server to give and renew the licence.";
    }
}
