/*
 * Builds the sidebar history, opens and creates conversations, rebuilds the chat from stored
 * messages, draws the floating task panel and schedules update checks. BuildHistory filters
 * _historyAll by title and adds a row for each session, with its id in Tag. Arrow keys, Enter and
 * clicks all lead to OpenFromHistory, which loads the session and passes it to LoadSession.
 * NewSession and LoadSession stop a running turn, save the current _session, replace it, reset the
 * chat and refresh the sidebar. UpdateTodos keeps the _todos, _todoOpen and _todoAllDone state
 * that RenderTodos reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using Solsavik.Core;
using Solsavik.Ui;
using Path = System.IO.Path;

namespace Solsavik;

public partial class MainWindow
{
		// ---------- busca no histórico (↑/↓ navegam, Enter abre) ----------

	private void HistorySearch_KeyDown(object sender, KeyEventArgs e) {
		// Only rows with a string Tag are conversations, so the arrow keys skip the group headers
		// and the empty-state row, which have no Tag.
		var items = HistoryList.Items.OfType<ListBoxItem>().Where(i => i.Tag is string).ToList();
		switch (e.Key) {
			case Key.Down or Key.Up when items.Count > 0: {
				var selected = HistoryList.SelectedItem as ListBoxItem;
				var i = selected != null ? items.IndexOf(selected) : -1;
				// With no selection the index starts at -1, so Down picks row 0 and Up is clamped
				// to row 0. With 5 rows, Down from row 4 stays on row 4.
				i = Math.Clamp(i + (e.Key == Key.Down ? 1 : -1), 0, items.Count - 1);
				HistoryList.SelectedItem = items[i];
				HistoryList.ScrollIntoView(items[i]);
				e.Handled = true;
				break;
			}
			case Key.Enter: {
				// With nothing selected, Enter opens the first row that matches, so typing a
				// filter and pressing Enter opens the top result.
				var item = HistoryList.SelectedItem as ListBoxItem ?? items.FirstOrDefault();
				if (item?.Tag is string id) OpenFromHistory(id);
				e.Handled = true;
				break;
			}
			case Key.Escape:
				HistorySearch.Text = "";
				Input.Focus();
				e.Handled = true;
				break;
		}
	}

	// ---------- histórico / sessões ----------

	static string DayGroup(DateTime d) {
		var today = DateTime.Today;
		if (d.Date == today) return "HOJE";
		if (d.Date == today.AddDays(-1)) return "ONTEM";
		if (d.Date > today.AddDays(-7)) return "ÚLTIMOS 7 DIAS";
		if (d.Date > today.AddDays(-30)) return "ÚLTIMOS 30 DIAS";
		return "MAIS ANTIGAS";
	}

	void BuildHistory(string filter) {
		HistoryList.Items.Clear();
		// An empty or whitespace-only filter shows every session. Any other filter keeps titles
		// that contain it, ignoring case.
		var q = filter.Trim();
		var shown = _historyAll.Where(s => q.Length == 0 || s.Title.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
		// The icon and texts tell apart two cases: there are no conversations at all, or none
		// matches the filter.
		if (shown.Count == 0) {
			var empty = new StackPanel{Margin = new Thickness(10, 18, 10, 8), HorizontalAlignment = HorizontalAlignment.Center};
			empty.Children.Add(new TextBlock{Text = _historyAll.Count == 0 ? "\uE8BD" : "\uE721", FontFamily = Icons,
				FontSize = 18, Foreground = Res("Faint"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 8)});
			empty.Children.Add(new TextBlock{Text = _historyAll.Count == 0 ? "Nenhuma conversa ainda" : "Nada encontrado",
				Foreground = Res("Muted"), FontSize = 12.5, HorizontalAlignment = HorizontalAlignment.Center});
			empty.Children.Add(new TextBlock{Text = _historyAll.Count == 0 ? "Suas conversas aparecem aqui." : "Nenhum título com \"" + q + "\".",
				Foreground = Res("Faint"), FontSize = 11.5, Margin = new Thickness(0, 2, 0, 0), TextAlignment = TextAlignment.Center,
				TextWrapping = TextWrapping.Wrap, MaxWidth = 210, HorizontalAlignment = HorizontalAlignment.Center});
			// The placeholder row can't be clicked or focused and has no Tag, so clicks and the
			// search keys ignore it.
			HistoryList.Items.Add(new ListBoxItem{IsHitTestVisible = false, Focusable = false, Content = empty,
				HorizontalContentAlignment = HorizontalAlignment.Stretch});
			return;
		}
		// A header is added only when the group differs from the previous row's. Sessions in the
		// same group share one header only if they are adjacent in _historyAll.
		string? lastGroup = null;
		foreach (var s in shown) {
			var group = DayGroup(s.Updated);
			if (group != lastGroup) {
				// The first header gets a top margin of 6 and later ones 16, which spaces the
				// groups apart.
				HistoryList.Items.Add(new ListBoxItem{IsHitTestVisible = false, Focusable = false, Padding = new Thickness(0),
					Content = new TextBlock{Text = group, Foreground = Res("Faint"), FontSize = 10.5, FontWeight = FontWeights.SemiBold,
						Margin = new Thickness(11, lastGroup == null ? 6 : 16, 0, 4)}});
				lastGroup = group;
			}
			HistoryList.Items.Add(HistoryItem(s));
		}
	}

	/// <summary>
	/// Each row has its own armed flag and disarm timer, held by the lambdas below, so arming
	/// delete on one row doesn't affect any other.
	/// </summary>
	ListBoxItem HistoryItem(Session s) {
		var current = s.Id == _session.Id;
		var row = new Grid();
		row.ColumnDefinitions.Add(new ColumnDefinition());
		row.ColumnDefinitions.Add(new ColumnDefinition{Width = GridLength.Auto});
		var title = new TextBlock{FontSize = 13, Foreground = current ? Res("Text") : Res("Muted"),
			TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center};
		ColorEmoji.SetText(title, s.Title);
		row.Children.Add(title);
		// trilha de 3px que marca a conversa aberta no momento
		if (current) row.Children.Add(new Border{Width = 3, Height = 16, CornerRadius = new CornerRadius(1.5),
			Background = Res("Accent"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(-11, 0, 0, 0)});
		// The buttons start transparent and collapsed. After the first fade-out they become Hidden
		// rather than Collapsed, so column 1 keeps its width after that.
		StackPanel actions = new StackPanel{Orientation = Orientation.Horizontal, Opacity = 0, Visibility = Visibility.Collapsed,
			VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0)};
		var rename = SmallIcon("\uE70F", "Renomear");
		var del = SmallIcon("\uE74D", "Excluir conversa");
		actions.Children.Add(rename);
		actions.Children.Add(del);
		Grid.SetColumn(actions, 1);
		row.Children.Add(actions);

		// Trailing separators are trimmed so GetFileName returns the last folder: "C:\proj\app\"
		// gives "app". An empty Cwd gives "", and the folder part of the tooltip is left out.
		var folder = Path.GetFileName(s.Cwd.TrimEnd('\\', '/'));
		// With MessageCount 1 the tooltip reads "1 pedido"; with 3 it reads "3 pedidos".
		var item = new ListBoxItem{Content = row, Tag = s.Id, Style = (Style)FindResource("SideItem"),
			ToolTip = $"{s.Title}\n{s.Updated:dd/MM/yyyy 'às' HH:mm} · {s.MessageCount} pedido{(s.MessageCount == 1 ? "" : "s")}"
				+ (folder.Length > 0 ? $" · pasta {folder}" : "")
		};
		ToolTipService.SetInitialShowDelay(item, 900);
		ToolTipService.SetPlacement(item, PlacementMode.Right);
		if (current) item.Background = Res("Surface2");

		// clique em Excluir fica armado por 3s; o segundo clique exclui de verdade
		bool armed = false;
		DispatcherTimer disarm = new DispatcherTimer{Interval = TimeSpan.FromSeconds(3)};
		// Disarming puts the trash glyph back and stops the timer, so it fires once per arming.
		disarm.Tick += (_, _) => { armed = false; del.Content = "\uE74D"; disarm.Stop(); };
		item.MouseEnter += (_, _) => { actions.Visibility = Visibility.Visible; Anim.FadeTo(actions, 1, 140); };
		item.MouseLeave += (_, _) => {
			// While delete is armed the buttons stay visible, so the second click can still reach
			// them.
			if (armed) return;
			var anim = Anim.FadeTo(actions, 0, 140);
			// armed is checked again when the fade ends, because delete may have been armed during
			// the 140 ms fade.
			anim.Completed += (_, _) => { if (!armed) actions.Visibility = Visibility.Hidden; };
		};
		item.PreviewMouseLeftButtonUp += (_, e) => {
			// Clicks on the rename and delete buttons, or inside the rename box, must not also open
			// the conversation.
			if (IsInside(e.OriginalSource, actions) || item.Content is TextBox) return;
			OpenFromHistory(s.Id);
		};
		del.Click += (_, e) => {
			if (!armed) {
				armed = true;
				del.Content = "\uE74C";
				disarm.Start();
				e.Handled = true;
				return;
			}
			// Deleting the open conversation starts a new one first, because NewSession saves the
			// open one; the file is deleted after that. Any other deletion only rebuilds the list.
			if (s.Id == _session.Id) NewSession();
			Session.Delete(s.Id);
			RefreshSidebar();
			e.Handled = true;
		};
		// renomear direto na linha: título editável, Enter confirma, Esc cancela
		rename.Click += (_, _) => StartRename(item, s);
		return item;
	}

	Button SmallIcon(string glyph, string tip) => new() {
		Style = (Style)FindResource("RoundBtn"), Width = 26, Height = 26, FontSize = 11.5, Content = glyph, ToolTip = tip
	};

	/// <summary>
	/// Walks up from the event source to the root. It uses the visual parent for Visual and
	/// Visual3D nodes and the logical parent for other elements. It returns true when it reaches
	/// container and false if it never does.
	/// </summary>
	static bool IsInside(object source, DependencyObject container) {
		for (var d = source as DependencyObject; d != null;
			 d = d is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
				 ? System.Windows.Media.VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
			if (d == container) return true;
		return false;
	}

	void OpenFromHistory(string id) {
		// Clicking the conversation already open does nothing, so it isn't saved or rebuilt again.
		// If loading fails, a toast is shown and the current chat stays.
		if (id == _session.Id) return;
		var s = Session.Load(id);
		if (s == null) { ShowToast("Não foi possível abrir essa conversa."); return; }
		LoadSession(s);
	}

	/// <summary>
	/// Clears the chat panel, the card registry and the current assistant, thinking and turn
	/// references, so that later rendering starts from an empty chat.
	/// </summary>
	void ResetChat() {
		Chat.Children.Clear();
		_cards.Clear();
		_cur = null;
		_think = null;
		_turn = null;
	}

	/// <summary>
	/// The current session is saved before _session is replaced. The new session takes the
	/// configured working folder.
	/// </summary>
	void NewSession() {
		if (_running) Stop();
		_session.Save();
		_session = new Session{Cwd = Config.Settings.Cwd};
		ResetChat();
		ClearAttachments();
		UpdateTodos([]);
		UpdateEmpty();
		SaveState();
		RefreshSidebar();
		RefreshContext();
		Input.Focus();
	}

	/// <summary>
	/// This overload always saves the current session first; the other one lets the caller skip
	/// that save.
	/// </summary>
	void LoadSession(Session s) => LoadSession(s, true);

	void LoadSession(Session s, bool saveCurrent) {
		if (_running) Stop();
		if (saveCurrent) _session.Save();
		_session = s;
		ResetChat();

		// resultados de ferramenta, indexados pelo id, para reconstruir os cartões
		Dictionary<string, (string Text, bool Ok)> results = new();
		// The first pass collects every tool result by tool_call_id, so cards can be finished in
		// the second pass wherever the results appear. A duplicate id keeps the last result, and a
		// missing id is stored under "".
		foreach (JsonObject m in s.Messages)
			if (m["role"]?.ToString() == "tool") {
				var text = m["content"]?.ToString() ?? "";
				results[m["tool_call_id"]?.ToString() ?? ""] = (text,
					m["ok"] is JsonValue v && v.TryGetValue<bool>(out var ok) ? ok : !text.StartsWith("Erro") && !text.Contains("[código de saída: 1]"));
			}

		foreach (JsonObject m in s.Messages) {
			var role = m["role"]?.ToString();
			var content = m["content"]?.ToString() ?? "";
			switch (role) {
				case "user":
					// Each user message closes the open turn, so the assistant messages after it
					// start a new turn.
					EndTurn(animate:false);
					// A summary message becomes a note, and messages starting with "(O usuário
					// executou" are not shown. All other user messages appear as user bubbles.
					if (content.StartsWith("[Resumo da conversa anterior]"))
						AddNote("*Conversa compactada — resumo carregado.*", animate:false);
					else if (!content.StartsWith("(O usuário executou"))
						AddUserFromMessage(m, animate:false);
					break;
				case "assistant":
					// Assistant messages with exactly either of these texts are not drawn.
					if (content == "Entendido." || content == "Entendido. Continuo a partir desse resumo.") break;
					// Consecutive assistant messages share one turn. The turn is created only when
					// none is open, and it takes the model of the first message.
					_turn ??= BeginTurn(null, m["model"]?.ToString() ?? "", animate:false);
					// texto e chamadas de ferramenta voltam na ordem em que foram ditos
					if (content.Length > 0) {
						var a = NewAssistant(animate:false);
						a.Text.Append(content);
						a.View.Document = Markdown.ToDocument(content);
						_turn.Texts.Add(content);
					}
					if (m["tool_calls"] is JsonArray tcs)
						foreach (JsonNode? tc in tcs) {
							var id = tc?["id"]?.ToString() ?? "";
							var name = tc?["function"]?["name"]?.ToString() ?? "";
							JsonObject? a = null;
							// Argument JSON that can't be parsed leaves a null here. The card then
							// gets an empty summary, and the load goes on.
							try { a = JsonNode.Parse(tc?["function"]?["arguments"]?.ToString() ?? "{}") as JsonObject; } catch { }
							var summary = a != null && Tools.Find(name) is { } t ? t.Summary(a) : "";
							var card = AddToolCard(id, name, summary, animate:false);
							// A call with no stored result stays as an unfinished card.
							if (results.TryGetValue(id, out var r)) FinishToolCard(card, r.Ok, r.Text);
						}
					break;
			}
		}
		EndTurn(animate:false);

		// The session's folder becomes the working folder only if it is set and still exists. The
		// config is then saved.
		if (s.Cwd.Length > 0 && Directory.Exists(s.Cwd)) { Config.Settings.Cwd = s.Cwd; Config.Save(); }
		UpdateTodos(s.Todos);
		RefreshChips();
		UpdateEmpty();
		_stick = true;
		// _stick keeps the view pinned to the end. The scroll runs at Background priority so the
		// rebuilt content is laid out first.
		Dispatcher.BeginInvoke(() => ChatScroll.ScrollToEnd(), System.Windows.Threading.DispatcherPriority.Background);
		SaveState();
		RefreshSidebar();
	}

	// ---------- painel de tarefas (flutuante no rodapé) ----------

	void TodoHeader_MouseUp(object sender, MouseButtonEventArgs e) { _todoOpen = !_todoOpen; RenderTodos(toggled: true); }

	void UpdateTodos(List<TodoItem> todos) {
		_todos = todos;
		// An empty list hides the panel and resets the flags, so the next list starts expanded and
		// isn't treated as finished.
		if (todos.Count == 0) { TodoPanel.Visibility = Visibility.Collapsed; _todoOpen = true; _todoAllDone = false; return; }
		var allDone = todos.All(t => t.Status == "completed");
		// recolhe sozinho quando termina; reabre quando aparece trabalho novo
		if (allDone && !_todoAllDone) _todoOpen = false;
		else if (!allDone && _todoAllDone) _todoOpen = true;
		_todoAllDone = allDone;
		// The entry animation plays only when the panel goes from hidden to visible.
		if (TodoPanel.Visibility != Visibility.Visible) { TodoPanel.Visibility = Visibility.Visible; Anim.Enter(TodoPanel, 6); }
		RenderTodos(toggled: false);
	}

	void RenderTodos(bool toggled) {
		var todos = _todos;
		int done = todos.Count(t => t.Status == "completed");
		var current = todos.FirstOrDefault(t => t.Status == "in_progress");
		bool allDone = done == todos.Count;

		TodoIcon.Text = allDone ? "\uE73E" : "\uE9D5";
		TodoIcon.Foreground = allDone ? Res("Ok") : Res("Accent");
		TodoTitle.Text = allDone ? "Tudo pronto" : "Tarefas";
		// With 2 of 5 done this reads "2 de 5". With all 3 done it reads "3 tarefas".
		TodoCount.Text = allDone ? $"{todos.Count} {(todos.Count == 1 ? "tarefa" : "tarefas")}" : $"{done} de {todos.Count}";
		TodoCurrent.Text = current != null ? "· " + current.Content : "";
		TodoCurrent.Visibility = !_todoOpen && current != null ? Visibility.Visible : Visibility.Collapsed;
		Anim.Rotate(TodoChevron, _todoOpen ? 180 : 0, 180);

		TodoBar.Background = allDone ? Res("Ok") : Res("Accent");
		var track = (FrameworkElement)TodoBar.Parent;
		void setWidth() {
			var w = track.ActualWidth;
			if (w <= 0) return;
			// Completed and in-progress tasks both count toward the bar. For a 300-wide track, 5
			// tasks, 1 done and 1 in progress, the width is 300·2/5 = 120. Math.Max avoids
			// dividing by zero.
			Anim.Move(TodoBar, 220, (b, v) => b.Width = v, TodoBar.Width, w * todos.Count(t => t.Status != "pending") / Math.Max(todos.Count, 1));
		}
		// If the track hasn't been measured yet, the width is set later at Loaded priority. If it
		// is still zero then, nothing is set.
		if (track.ActualWidth > 0) setWidth(); else Dispatcher.BeginInvoke(setWidth, System.Windows.Threading.DispatcherPriority.Loaded);

		TodoList.Children.Clear();
		TodoList.Visibility = _todoOpen ? Visibility.Visible : Visibility.Collapsed;
		// While collapsed, no task rows are built.
		if (!_todoOpen) return;
		foreach (var t in todos) TodoList.Children.Add(TodoRow(t));
		// The list animates only when the header is toggled, not on every task update.
		if (toggled) Anim.Enter(TodoList, 4, 180);
	}

	UIElement TodoRow(TodoItem t) {
		bool done = t.Status == "completed", active = t.Status == "in_progress";
		var circle = new Grid{Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0)};
		if (done) {
			circle.Children.Add(new Ellipse{Width = 15, Height = 15, Fill = Res("Ok"), Opacity = 0.9});
			circle.Children.Add(new TextBlock{Text = "\uE73E", FontFamily = Icons, FontSize = 8.5, FontWeight = FontWeights.Bold,
				Foreground = Res("Surface3"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center});
		} else if (active) {
			circle.Children.Add(new Ellipse{Width = 15, Height = 15, Stroke = Res("Accent"), StrokeThickness = 1.6});
			var dot = new Ellipse{Width = 7, Height = 7, Fill = Res("Accent")};
			// The in-progress dot pulses its opacity between 1 and 0.35 every 700 ms, with no end.
			dot.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(1, 0.35, TimeSpan.FromMilliseconds(700))
				{AutoReverse = true, RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever});
			circle.Children.Add(dot);
		} else circle.Children.Add(new Ellipse{Width = 14, Height = 14, Stroke = Res("Faint"), StrokeThickness = 1.3, Opacity = 0.8});

		var content = new DockPanel{LastChildFill = true};
		DockPanel.SetDock(circle, Dock.Left);
		content.Children.Add(circle);
		content.Children.Add(new TextBlock{Text = t.Content, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center,
			TextTrimming = TextTrimming.CharacterEllipsis,
			Foreground = done ? Res("Faint") : active ? Res("Text") : Res("Muted"),
			FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal});
		return new Border{Child = content, CornerRadius = new CornerRadius(8), Padding = new Thickness(6, 5, 8, 5),
			Margin = new Thickness(-4, 1, 0, 1), Background = active ? Res("AccentDim") : System.Windows.Media.Brushes.Transparent};
	}
	
	void StartUpdateChecks() {
		// Changed is always handled, even when not installed, and it runs RefreshUpdateButton
		// through the dispatcher. Checks run only for an installed copy: the first after 5
		// seconds, then every 3 hours.
		Updater.Changed += () => Dispatcher.BeginInvoke(RefreshUpdateButton);
		if (!Updater.IsInstalled) return;
		_ = CheckUpdatesLater(TimeSpan.FromSeconds(5));
		_updateTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(3) };
		_updateTimer.Tick += (_, _) => _ = Updater.CheckAsync();
		_updateTimer.Start();
	}

	static async Task CheckUpdatesLater(TimeSpan delay) {
		await Task.Delay(delay);
		await Updater.CheckAsync();
	}
}
