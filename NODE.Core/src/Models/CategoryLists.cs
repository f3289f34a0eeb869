/*
 * Holds two parallel lists of category names for one response.
 */
using System.Collections.Generic;
using NODE.Core.Enums;

namespace NODE.Core.Models;

public class CategoryLists
{
    public List<string> Categories { get; set; }
    public List<string> TallavikCategories { get; set; }
}
