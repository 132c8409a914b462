/*
 * Shows the vault's folders as move destinations and returns the chosen folder's id. Pick opens a
 * PickDialog. The dialog bans the moved items and everything under moved folders, walks the folder
 * tree from the top of the vault, and lists each remaining folder by its full path. Result stays
 * null unless a row is confirmed.
 */
using System.Windows;
using System.Windows.Controls;
using Strongbox.Core;
using Node = Strongbox.Core.Node;

namespace Strongbox.Ui;

/// <summary>
/// Where to move something to (there is no drag and drop to rely on). Lists every folder that is
/// not the thing being moved or inside it; returns the chosen folder's id, or <c>null</c>.
/// </summary>
public static class FolderPicker
{
    public static string? Pick(Window owner, Session s, List<Node> moving)
    {
        var d = new PickDialog(s, moving);
        d.Ask(owner);
        return d.Result;
    }

    private sealed class PickDialog : Dialog
    {
        public string? Result;

        public PickDialog(Session s, List<Node> moving) : base("Move to", 560)
        {
            // Banning these ids stops a folder from being moved into itself or into its own
            // subtree.
            var banned = moving.Select(m => m.Id)
                .Concat(moving.Where(m => m.IsFolder).SelectMany(m => s.Vault.Descendants(m).Select(d => d.Id))).ToHashSet();

            var folders = new List<(string Id, string Path)> { ("", "(the top of the vault)") };
            // Depth-first and sorted by name, so each folder is listed right before its
            // subfolders, for example "Work", then "Work  ›  Tax".
            void Walk(string id, string prefix)
            {
                foreach (var c in s.Vault.Children(id, false).Where(n => n.IsFolder && !banned.Contains(n.Id)).OrderBy(n => n.Name, StringComparer.CurrentCultureIgnoreCase))
                {
                    folders.Add((c.Id, prefix + c.Name));
                    Walk(c.Id, prefix + c.Name + "  ›  ");
                }
            }
            Walk("", "");

            var list = new ListBox { Style = (Style)System.Windows.Application.Current.FindResource("List"),
                ItemContainerStyle = (Style)System.Windows.Application.Current.FindResource("NoteItem"), Height = 320 };
            foreach (var (id, path) in folders)
            {
                var t = Kit.T(path, 13, null, false, false); t.Margin = new(10, 7, 10, 7);
                list.Items.Add(new ListBoxItem { Content = t, Tag = id, Style = (Style)System.Windows.Application.Current.FindResource("NoteItem") });
            }
            // Preselecting the first row means "Move here" targets the top of the vault if the
            // user picks nothing.
            list.SelectedIndex = 0;
            Add(Kit.Card(list, 4), 12);

            AddButton("Cancel", Close, ghost: true);
            // When no item is selected the pattern fails, so the dialog stays open.
            AddButton("Move here", () => { if (list.SelectedItem is ListBoxItem { Tag: string id }) { Result = id; Close(); } }, ghost: false);
            list.MouseDoubleClick += (_, _) => { if (list.SelectedItem is ListBoxItem { Tag: string id }) { Result = id; Close(); } };
        }
    }
}
