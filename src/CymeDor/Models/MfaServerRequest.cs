/*
 * Base class for request models that take part in DataAnnotations validation. Subclasses add
 * ValidationResult entries to a shared list and return it from Validate, while the base Validate
 * returns the list as it stands.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace CymeDor.Models
{
    public abstract class MfaServerRequest : IValidatableObject
    {
        private List<ValidationResult> validationResultList;

        internal List<ValidationResult> ValidationResultList
        {
            get
            {
                // The list is created on first access, so a request with no errors yields an empty
                // list rather than null.
                if (validationResultList is null)
                    validationResultList = new List<ValidationResult>();

                return validationResultList;
            }
        }

        public virtual IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            return ValidationResultList;
        }
    }
}
