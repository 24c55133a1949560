using System.Collections.Generic;
using System.Linq;

namespace LorveNo.Domain.Models
{
    /// <summary>
    /// Account-owned feed supplement with its type and ingredients.
    /// </summary>
    public class Supplement : EntryBaseModel
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string ProductBrand { get; set; }
        public double ExpectedConsumption { get; set; }
        public double ExpectedWeightGain { get; set; }
        public double Weight { get; set; }
        public decimal AverageCost { get; set; }
        public SupplementType SupplementType { get; set; }
        public ICollection<Ingredient> Ingredient { get; set; }
        public string IngredientConcat { get; set; }
        public Account Account { get; set; }

        /// <summary>
        /// Rebuilds IngredientConcat from the ingredient names, joined by ", ". Ingredients
        /// without a name are skipped; no ingredients give an empty text.
        /// </summary>
        public void ConcatIngredient()
        {
            IngredientConcat = Ingredient == null
                ? string.Empty
                : string.Join(", ", Ingredient.Where(i => !string.IsNullOrEmpty(i.Name)).Select(i => i.Name));
        }
    }
}
