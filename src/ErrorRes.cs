/*
 * Wraps one error message text in a mutable class.
 */
namespace FipService
{
    public class ErrorRes
    {
        /// <summary>
        /// Starts as null, since no default value is assigned.
        /// </summary>
        public string ErrorMessage { get; set; }
    }
}
