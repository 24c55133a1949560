/*
 * Navigation menu node with an icon, an I18n key and a link; MenuFather and SubMenu form a
 * parent-child tree.
 */
using System.Collections.Generic;

namespace LorveNo.Domain.Models
{
    public class Menu
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Icon { get; set; }
        public string I18n { get; set; }
        public string Href { get; set; }
        public Menu MenuFather { get; set; }
        public ICollection<Menu> SubMenu { get; set; }
    }
}
