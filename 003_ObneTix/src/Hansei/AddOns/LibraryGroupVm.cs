using System.Collections.ObjectModel;

namespace ObneTix.Hansei.AddOns
{
    /// <summary>A library item card - prompt and item type.</summary>
    public sealed class LibraryItemVm
    {
        public LibraryItemVm(ObneTix.Hansei.Core.ExampleItem ex) { Example = ex; }
        public ObneTix.Hansei.Core.ExampleItem Example { get; }
        public string Prompt => Example.Prototype.Prompt;
        /// <summary>
        /// Uses the same labels as the editor rows, so a library card and an added item read alike.
        /// </summary>
        public string TypeLabel => EditItemVm.Describe(Example.Prototype);
    }

    /// <summary>One category section in the item library.</summary>
    public sealed class LibraryGroupVm
    {
        public string Category { get; set; } = "";
        public ObservableCollection<LibraryItemVm> Items { get; } = new ObservableCollection<LibraryItemVm>();
    }
}
