/*
 * Subspecies of a Species with Active, Favorite and OnlyMocho flags and its Pelages collection,
 * plus PelagesConcat as a single string held next to that collection.
 */
using System.Collections.Generic;

namespace LorveNo.Domain.Models
{
	public class SubSpecies : EntryBaseModel
	{
		public long Id { get; set; }
		public bool OnlyMocho { get; set; }
		public string Name { get; set; }
		public bool Active { get; set; }
		public bool Favorite { get; set; }
		public Species Species { get; set; }
		public ICollection<Pelage> Pelages { get; set; }
		public string PelagesConcat { get; set; }
	}
}
