using System;

namespace SQLBlobHelperForms
{
    /// <summary>
    /// Holds one run's settings, filled from the command-line arguments and completed with defaults
    /// in Program.PrepareAction.
    /// </summary>
    class Commands
    {
        /// <summary>
        /// The directory AND filename where the file should be saved.
        /// </summary>
        public String TargetFile
        {
            get;
            set;
        }

        public String Server
        {
            get;
            set;
        }

        public String DatabaseName
        {
            get;
            set;
        }

        /// <summary>
        /// The name of the table where the data is stored
        /// </summary>
        public String TableName
        {
            get;
            set;
        }

        /// <summary>
        /// Optional: Table name for second table to be queried.
        /// </summary>
        public String JoinTable
        {
            get;
            set;
        }
        
        /// <summary>
        /// Optional: Column name for join statement of the second table. 
        /// </summary>
        public String JoinColumn
        {
            get;
            set;
        }
        /// <summary>
        /// The Column where the identifier to target the specific entry in question is stored.
        /// </summary>
        public String WhereColumn
        {
            get;
            set;
        }

        /// <summary>
        /// The value of the identifier. Can also be semicolon seperated.
        /// </summary>
        public String WhereValue
        {
            get;
            set;
        }

        /// <summary>
        /// Built from WhereValue in Program.PrepareAction by splitting on ';', with one entry when
        /// there is no ';'. Commander reads only this array for ids.
        /// </summary>
        public String[] WhereValues
        {
            get;
            set;
        }

        public String UserName
        {
            get;
            set;
        }

        public String Password
        {
            get;
            set;
        }

        /// <summary>
        /// The columns which contains the value that should be retrieved.
        /// </summary>
        public String GetColumn
        {
            get;
            set;
        }
    }
}
