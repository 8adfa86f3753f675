/*
 * Holds the settings for one run: App fills it from the arguments and defaults, and Commander
 * reads it to build SQL text and file paths.
 */
namespace SQLHelperPre
{
    class Commands
    {
        public string TargetFile { get; set; }
        public string Server { get; set; }
        public string DatabaseName { get; set; }
        public string TableName { get; set; }
        public string JoinTable { get; set; }
        public string JoinColumn { get; set; }
        public string WhereColumn { get; set; }
        public string WhereValue { get; set; }
        public string[] WhereValues { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string GetColumn { get; set; }
        
        public Commands()
        {
            // Every new instance replaces App.Commands.
            App.Commands = this;
        }
    }
}
