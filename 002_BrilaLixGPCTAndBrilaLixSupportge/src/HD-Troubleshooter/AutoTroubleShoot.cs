using System.Collections.Generic;

namespace BrilaLix.renviNo.TroubleShooter
{
    #region LoadManifest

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
    }

    public class Detection
    {
        public List<FileExist> FileExists { get; set; }

        public Programming Programming { get; set; }

        public List<Log> Logs { get; set; }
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
    }

    public class Combination
    {
        public string Value { get; set; }

        public Detection Detection { get; set; }

        public List<Solution> Solutions { get; set; }
    }

    public class Issue
    {
        public string Value { get; set; }

        public bool CheckIfBrilaLixRunning { get; set; }

        public List<Combination> Combinations { get; set; }
    }

    public class Issues
    {
        public List<Issue> Issue { get; set; }
    }

    public class Version
    {
        public string Value { get; set; }

        public Issues Issues { get; set; }
    }


    public class Versions
    {
        public List<Version> Version { get; set; }
    }

    public class TroubleShooterJson
    {
        public Versions Versions { get; set; }
    }

    #endregion
}
