using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Solsavik.Core;

namespace Solsavik
{
    public partial class MainWindow : Window
    {
        // ══════════════════════════════════════════════════════════════════
        //  CONVERSAS — renomear, buscar, agrupar, excluir
        // ══════════════════════════════════════════════════════════════════

        private void StartRename(ListBoxItem item, Session s)
        {
            var original = item.Content;
            var box = new TextBox { Text = s.Title, MinWidth = 0 };
            item.Content = box;

            void commit(bool save)
            {
                // Both Enter and losing focus call commit, and rebuilding the list also takes
                // focus away. The box may no longer be the item's content by then (a commit
                // already happened, or Escape restored the original), so later calls stop here and
                // never save twice.
                if (!ReferenceEquals(item.Content, box)) return;      // já saiu da edição
                // A blank or whitespace-only title is not saved. The list is still rebuilt below,
                // which drops the edit like a cancel.
                if (save && box.Text.Trim().Length > 0)
                {
                    // Renomeia a sessão completa, não só o índice em memória.
                    // Se este painel estiver mostrando a conversa já aberta,
                    // a sessão viva é `_session` — editar só o disco deixaria
                    // a sessão aberta com o título antigo e a próxima gravação
                    // o restauraria por cima.
                    var target = s.Id == _session.Id ? _session : Session.Load(s.Id);
                    // If the load returns null, only the in-memory list title changes.
                    target?.Rename(box.Text);
                    s.Title = box.Text.Trim();
                    UpdateEmpty();
                }
                // This runs whether or not anything was saved. The rebuild replaces the TextBox
                // item and keeps the current search filter.
                BuildHistory(HistorySearch.Text);
            }
            box.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter) { commit(true); e.Handled = true; }
                else if (e.Key == Key.Escape) { item.Content = original; e.Handled = true; }
            };
            box.LostKeyboardFocus += (_, _) => commit(true);
            // Focus is deferred to Input priority, after layout has put the new TextBox in the tree,
            // so it can take focus and select its text.
            Dispatcher.BeginInvoke(() => { box.Focus(); box.SelectAll(); }, System.Windows.Threading.DispatcherPriority.Input);
        }
    }
}
