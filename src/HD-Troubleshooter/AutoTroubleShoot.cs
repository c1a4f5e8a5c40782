/*
 * Plain data classes with public get/set auto-properties and no logic, arranged as two groups of
 * records. In the first group, TroubleshooterJson holds Versions, each Version holds Issues, each
 * Issue holds Combinations, and each Combination pairs one Detection with a list of Solutions. The
 * second group pairs a Value string with LastReadLine, or with LastExecTime and NumAttempts. There
 * are no constructors or initializers, so every list and nested object stays null until assigned.
 */
using System.Collections.Generic;

namespace BrilaLix.renviNo.Troubleshooter
{
    #region LoadManifest

    /// <summary>
    /// ShouldExist is the only bool here; ShowDialogBox is typed string, so any value it carries
    /// must be compared or parsed as text.
    /// </summary>
    public class FileExist
    {
        public bool ShouldExist { get; set; }

        public string Dir { get; set; }

        public string Url { get; set; }

        public string Argument { get; set; }

        public string MessageTag { get; set; }

        public string Message { get; set; }

        public string SourceDir { get; set; }

        public string SourceRelativePath { get; set; }

        public string ShowDialogBox { get; set; }

        public string DestinationDir { get; set; }

        public string DestinationRelativePath { get; set; }

        public string ExecuteDir { get; set; }

        public string ExecutePath { get; set; }

        public string RelativePath { get; set; }
    }

    public class Programming
    {
        public string Method { get; set; }

        public string ReturnType { get; set; }

        public string ReturnValue { get; set; }
    }

    public class Log
    {
        public string Value { get; set; }

        public string LogFile { get; set; }

        public string RelativePath { get; set; }

        /// <summary>
        /// Count is an int and reads as 0 when left unset.
        /// </summary>
        public int Count { get; set; }
    }

    public class RegValue
    {
        public string Key { get; set; }

        public string Name { get; set; }

        public string Value { get; set; }

        public bool ShouldExist { get; set; }

        public bool ShouldMatch { get; set; }

        public bool IsJson { get; set; }

        public string JsonName { get; set; }
    }

    /// <summary>
    /// Programming is a single object while the other three members are lists, and each one can be
    /// null on its own.
    /// </summary>
    public class Detection
    {
        public List<FileExist> FileExists { get; set; }

        public Programming Programming { get; set; }

        public List<Log> Logs { get; set; }

        public List<RegValue> RegValue { get; set; }
    }

    public class Solution
    {
        public string Value { get; set; }

        public string Type { get; set; }

        public bool IsSourceCloud { get; set; }

        public string SourceDir { get; set; }

        public string SourceRelativePath { get; set; }

        public string DestinationDir { get; set; }

        public string DestinationRelativePath { get; set; }

        public string Dir { get; set; }

        public string Url { get; set; }

        public string Argument { get; set; }

        public string MessageTag { get; set; }

        public string Message { get; set; }

        public string ShowDialogBox { get; set; }

        public string ExecuteDir { get; set; }

        public string ExecutePath { get; set; }

        public string RelativePath { get; set; }

        public string CloudUrl { get; set; }

        public string Method { get; set; }

        public string ReturnValue { get; set; }
    }

    /// <summary>
    /// Value is a plain string held alongside the one Detection and the list of Solutions it
    /// groups.
    /// </summary>
    public class Combination
    {
        public string Value { get; set; }

        public Detection Detection { get; set; }

        public List<Solution> Solutions { get; set; }
    }

    public class Issue
    {
        public string Value { get; set; }

        /// <summary>
        /// Reads as false when not set.
        /// </summary>
        public bool CheckIfBrilaLixRunning { get; set; }

        public List<Combination> Combinations { get; set; }
    }

    public class Issues
    {
        /// <summary>
        /// Issues is a wrapper whose single list adds one nesting level between Version and the
        /// Issue entries.
        /// </summary>
        public List<Issue> Issue { get; set; }
    }

    public class Version
    {
        public string Value { get; set; }

        public Issues Issues { get; set; }
    }


    public class Versions
    {
        /// <summary>
        /// Versions plays the same wrapper role for the list of Version entries.
        /// </summary>
        public List<Version> Version { get; set; }
    }

    public class TroubleshooterJson
    {
        public Versions Versions { get; set; }
    }

    #endregion

    #region Registry records

    public class LogsIssue
    {
        public string Value { get; set; }

        public int LastReadLine { get; set; }
    }

    public class TroubleshooterLogsReadingJson
    {
        public List<LogsIssue> LogsIssues { get; set; }
    }

    public class RegIssue
    {
        public string Value { get; set; }

        /// <summary>
        /// LastExecTime is kept as a string, while Time and Frequency in TroubleshooterExecutedJson
        /// are ints, so comparing them means parsing this value first.
        /// </summary>
        public string LastExecTime { get; set; }

        public int NumAttempts { get; set; }
    }

    public class TroubleshooterExecutedJson
    {
        public int Time { get; set; }

        public int Frequency { get; set; }

        public List<RegIssue> RegIssues { get; set; }
    }

    #endregion
}
