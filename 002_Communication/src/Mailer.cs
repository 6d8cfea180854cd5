/*
 * Declares a public class with no members.
 */
namespace Communication
{
    public class Mailer
    {
    }
}
