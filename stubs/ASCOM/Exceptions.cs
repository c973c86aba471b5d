// Stands in for the ASCOM Platform's exceptions: only those the drivers throw.
namespace ASCOM
{
    /// <summary>
    /// The Platform's exceptions also carry an ASCOM error number for each kind; this stub sets
    /// none, so only the type tells the kinds apart.
    /// </summary>
    public class DriverException : System.Exception
    {
        public DriverException(string message) : base(message) { }
    }

    public class NotConnectedException : DriverException
    {
        public NotConnectedException(string message) : base(message) { }
    }

    public class ActionNotImplementedException : DriverException
    {
        public ActionNotImplementedException(string message) : base(message) { }
    }

    public class MethodNotImplementedException : DriverException
    {
        public MethodNotImplementedException(string method) : base(method + " is not implemented in this driver.") { }
    }

    public class PropertyNotImplementedException : DriverException
    {
        public PropertyNotImplementedException(string property, bool accessorSet)
            : base("Property " + property + (accessorSet ? " write" : " read") + " is not implemented in this driver.") { }
    }

    public class InvalidValueException : DriverException
    {
        public InvalidValueException(string message) : base(message) { }

        public InvalidValueException(string property, string value, string range)
            : base(property + " - '" + value + "' is an invalid value. The valid range is: " + range + ".") { }
    }

    public class InvalidOperationException : DriverException
    {
        public InvalidOperationException(string message) : base(message) { }
    }
}
