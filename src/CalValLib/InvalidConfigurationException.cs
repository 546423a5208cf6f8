/*
 * Exception for configuration errors; its three constructors pass the message and inner exception
 * straight to Exception.
 */
namespace CalValLib;

[Serializable]
public class InvalidConfigurationException : Exception
{
    public InvalidConfigurationException()
    {
    }

    public InvalidConfigurationException(string? message) : base(message)
    {
    }

    public InvalidConfigurationException(string? message, Exception? inner) : base(message, inner)
    {
    }
}
