/*
 * Accumulates error and warning messages and drops blank or whitespace-only ones. Validity depends
 * only on whether any error was added, so warnings alone never make a result invalid.
 */
using System.Collections.Generic;
using System.Linq;
namespace BaselineSolver.Validation
{
    public class ValidationResult
    {
        private readonly List<string> _errors = new List<string>();
        private readonly List<string> _warnings = new List<string>();

        /// <summary>
        /// Exposed as read-only views, so callers add messages through AddError and AddWarning.
        /// </summary>
        public IReadOnlyList<string> Errors => _errors;
        public IReadOnlyList<string> Warnings => _warnings;

        public bool IsValid => !_errors.Any();

        public void AddError(string message)
        {
            if (!string.IsNullOrWhiteSpace(message))
                _errors.Add(message);
        }

        public void AddWarning(string message)
        {
            if (!string.IsNullOrWhiteSpace(message))
                _warnings.Add(message);
        }
    }
}
