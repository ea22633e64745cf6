/*
 * Declares read-write properties for a machine's speeds, status and current job, plus captions for
 * the job fields and status; Machine implements them and maps each to its JSON name.
 */
using System;

namespace Pulse.Models
{
    /// <summary>
    /// Lists every Machine property; the JSON names stay on Machine.
    /// </summary>
    public interface IMachine
    {
        int CurrentSpeed { get; set; }
        int ExpectedSpeed { get; set; }
        bool Favourite { get; set; }
        string Group { get; set; }
        bool HasSpeed { get; set; }
        int Id { get; set; }
        string JobAdjuster { get; set; }
        /// <summary>
        /// Members run alphabetically, so each caption directly follows its value.
        /// </summary>
        string JobAdjusterCaption { get; set; }
        string JobDescription { get; set; }
        string JobDescriptionCaption { get; set; }
        string JobId { get; set; }
        string JobIdCaption { get; set; }
        string JobOperator { get; set; }
        string JobOperatorCaption { get; set; }
        int? JobQuantity { get; set; }
        string JobQuantityCaption { get; set; }
        /// <summary>
        /// Nothing here keeps the current or expected speed within this maximum.
        /// </summary>
        int MaximumSpeed { get; set; }
        string Name { get; set; }
        string Status { get; set; }
        string StatusCaption { get; set; }
        string StatusColour { get; set; }
        DateTime StatusLastChanged { get; set; }
    }
}
