/*
 * Holds the criteria chosen for the animal report: property, gender, classification, subspecies,
 * pelage, status, lot, a device option, a language and date ranges for birth and weaning.
 */
using LorveNo.Domain.Enums;
using LorveNo.Domain.Models;
using System;

namespace LorveNo.Domain.DTO.Reports.Filter
{
    /// <summary>
    /// Filter of the animal report.
    /// </summary>
    public class AnimalFilterReport
    {
        public Property Property { get; set; }
        public GenderEnum Gender { get; set; }
        public int DeviceOption { get; set; }
        public string Language { get; set; }
        public Classification Classification { get; set; }
        public SubSpecies SubSpecies { get; set; }
        public Pelage Pelage { get; set; }
        public AnimalStatus AnimalStatus { get; set; }
        public Lot Lot { get; set; }
        /// <summary>
        /// Every birth and weaning bound is a nullable DateTime, so either end of each range can be
        /// left unset.
        /// </summary>
        public DateTime? DateBirthStart { get; set; }
        public DateTime? DateBirthEnd { get; set; }
        public DateTime? DateWeaningStart { get; set; }
        public DateTime? DateWeaningEnd { get; set; }
    }
}
