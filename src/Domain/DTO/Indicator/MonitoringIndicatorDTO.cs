/*
 * Carries an animal's activity indicators for monitoring, both keyed by an integer and as a plain
 * collection.
 */
using System;
using System.Collections.Generic;
using LorveNo.Domain.Enums;
using LorveNo.Domain.Models;

namespace LorveNo.Domain.DTO.Indicator
{
public class MonitoringIndicatorDTO
    {
        public String Animal { get; set; }
        public IDictionary<int, AnimalActivityIndicator> DicAnimalActivy { get; set; }
        public ICollection<AnimalActivityIndicator> ListAnimalActivityIndicator { get; set; }
    }
}
