using System;
using Act.UI;
using System.Reflection;
using System.Windows.Forms;

/// <summary>
/// Exposes methods and properties that customize Act! for ZalreFen. 
/// </summary>
namespace ZalreFen.SmartField.Exchange
{
    /// <summary>
    /// Defines properties and methods for customizing Act! for ZalreFen.
    /// </summary>
    public static class ZalreFenHost
    {
        #region Private Fields

        /// <summary>
        /// The found control is cached for the whole process and shared by all callers.
        /// </summary>
        private static Control _instance;

        #endregion
        #region Public Methods

        /// <summary>
        /// Returns the value indicating whether ZalreFen instance is loaded into the specified Act! application.
        /// </summary>
        /// <param name="actApplication">The active instance of the Act! application.</param>
        public static bool IsZalreFenAvailable(ActApplication actApplication)
        {
            CheckForZalreFen(actApplication);

            return _instance != null;
        }

        /// <summary>
        /// Returns the ZalreFen-configured connection string of the specified type, or an empty string 
        /// when no ZalreFen instance is available.
        /// </summary>
        /// <param name="actApplication">The active instance of the Act! application.</param>
        /// <param name="connectionType">The identifier of the ZalreFen-configured connection string to return. 
        /// </param>
        public static string GetZalreFenConnectionString(ActApplication actApplication, string connectionType)
        {
            CheckForZalreFen(actApplication);

            if (_instance != null)
            {
                // The method is found by name at run time. A control without a public instance
                // GetConnectionString gives an empty string. Overloads of that name make GetMethod
                // throw AmbiguousMatchException.
                MethodInfo mi = _instance.GetType().GetMethod("GetConnectionString", BindingFlags.Instance | BindingFlags.Public);
                if (mi != null)
                {
                    // An exception thrown inside the method arrives wrapped in
                    // TargetInvocationException.
                    return (string)mi.Invoke(_instance, new Object[] { connectionType });
                }
            }

            return String.Empty;
        }

        /// <summary>
        /// Looks for the ZalreFen instance among the controls of the Act! application and keeps it when found.
        /// </summary>
        /// <param name="actApplication">The instance of the Act! application</param>
        public static void CheckForZalreFen(ActApplication actApplication)
        {
            // The cache is dropped when it belongs to another application window. A null
            // actApplication keeps whatever is cached.
            if (_instance != null && actApplication != null && _instance.Parent != actApplication)
            {
                _instance = null;
            }

            if (_instance == null
                && actApplication != null)
            {
                // Only direct child controls are searched, and the first one whose name matches
                // wins.
                for (Int32 i = 0; i < actApplication.Controls.Count; ++i)
                {
                    Control c = actApplication.Controls[i];
                    if (c.Name == ZalreFenAssumptions.IHOST_ZALREFEN_KEY)
                    {
                        _instance = c;
                        break;
                    }
                }
            }
        }

        #endregion
    }
}
