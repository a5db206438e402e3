using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using JalteTia.App.Controls;
using JalteTia.Assistant.Engineering;

namespace JalteTia.App.Dialogs;

/// <summary>
/// نافذة تحرير نصوص المستندات: تجمّع المفاتيح تحت مجموعاتها، وتُظهر للمفتاح
/// المختار اسمه ومصدر نصّه (اللوحة أو كل اللوحات أو الافتراضي) والمتغيّرات
/// المسموح بها، مع أزرار تطبيق/إعادة إلى الافتراضي.
/// </summary>
public sealed class DocTemplatesWindow : UmbrellaWindow
{
    readonly Dictionary<string, string> drawing;
    readonly Dictionary<string, string> user;
    readonly ComboBox groups = new() { Name = "key-group", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
    readonly ListBox keys = new() { Name = "keys", Height = 330 };
    readonly TextBlock what = new() { Name = "what", TextWrapping = Avalonia.Media.TextWrapping.Wrap, Classes = { "Small" } };
    readonly TextBox body = new() { Name = "body", AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Height = 210 };
    readonly TextBlock variables = new() { Name = "vars", TextWrapping = Avalonia.Media.TextWrapping.Wrap, Classes = { "Small" } };
    readonly TextBlock problem = new() { Name = "problem", IsVisible = false, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
    readonly RadioButton drawingScope = new() { Name = "scope-drawing", Content = "يحفظ داخل هذه اللوحة", GroupName = "scope", IsChecked = true };
    readonly RadioButton userScope = new() { Name = "scope-user", Content = "يحفظ لكل اللوحات", GroupName = "scope" };
    string? selectedKey;

    /// <summary>
    /// The parameterless form starts with no drawing texts and the current user texts.
    /// </summary>
    public DocTemplatesWindow() : this(new Dictionary<string, string>(), DocTemplates.User) { }

    public DocTemplatesWindow(IReadOnlyDictionary<string, string> drawing, IReadOnlyDictionary<string, string> user)
    {
        // Copies are taken so edits stay local until the caller reads Drawing and User after the
        // dialog closes with true. Cancel leaves the caller's dictionaries as they were.
        this.drawing = new Dictionary<string, string>(drawing, StringComparer.Ordinal);
        this.user = new Dictionary<string, string>(user, StringComparer.Ordinal);
        Name = "doc-templates"; Title = "نصوصك في المستندات"; Width = 860; SizeToContent = SizeToContent.Height;
        ShowInTaskbar = false; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The colour follows the theme resource, so it updates when the resource changes.
        problem.Bind(TextBlock.ForegroundProperty, problem.GetResourceObservable("IxColor.Danger"));
        groups.ItemsSource = DocTemplates.Keys.Select(DocTemplates.GroupOf).Distinct().ToList();
        groups.SelectionChanged += (_, _) => FillKeys();
        keys.SelectionChanged += (_, _) => { if (keys.SelectedItem is ListBoxItem { Tag: string key }) Select(key); };

        var apply = new Button { Name = "apply", Content = "تطبيق" };
        var reset = new Button { Name = "reset", Content = "إعادة إلى الافتراضي", Margin = new Avalonia.Thickness(8, 0, 0, 0) };
        var save = new Button { Name = "save", Content = "حفظ", MinWidth = 80, IsDefault = true, Classes = { "Solid" } };
        var cancel = new Button { Name = "cancel", Content = "إلغاء", MinWidth = 80, IsCancel = true, Margin = new Avalonia.Thickness(8, 0, 0, 0) };
        apply.Click += (_, _) => Apply();
        reset.Click += (_, _) => Reset();
        // Save closes only when the current text passes validation. A rejected text keeps the
        // dialog open with its message shown.
        save.Click += (_, _) => { if (Apply(true)) Close(true); };
        cancel.Click += (_, _) => Close(false);

        // مساحة الاختيار يساراً، والمحرّر بجانبها يميناً
        var browse = new StackPanel { Width = 300, Spacing = 6 };
        browse.Children.Add(groups); browse.Children.Add(keys);
        var edit = new StackPanel { Spacing = 6, Margin = new Avalonia.Thickness(12, 0, 0, 0) };
        edit.Children.Add(what); edit.Children.Add(body); edit.Children.Add(variables); edit.Children.Add(problem);
        edit.Children.Add(new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 12, Children = { drawingScope, userScope } });
        edit.Children.Add(new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Children = { apply, reset } });
        Grid.SetColumn(edit, 1);
        Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(12), Spacing = 8,
            Children =
            {
                new TextBlock { Text = "النص العربي للمستندات التي تُرسم وتُصدَّر: الطلب والعقد والعرض والكميات والأجزاء والمواصفات. " +
                    "يُحفظ داخل هذه اللوحة مع الامتدادات، أو يُحفظ لكل اللوحات. ويُرسم الخطّ خاصتك بحجم العربي نفسه؛ " +
                    "ون يُخلَّ ببنية المستند أو بأرقامه. يُحفظ الاختيار مع اللوحة.", TextWrapping = Avalonia.Media.TextWrapping.Wrap, Classes = { "Small" } },
                new Grid { ColumnDefinitions = Avalonia.Controls.ColumnDefinitions.Parse("Auto,*"), Children = { browse, edit } },
                new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Margin = new Avalonia.Thickness(0, 6, 0, 0), Children = { save, cancel } },
            },
        };
        // Setting the index last fills the key list and selects its first key once all controls
        // exist.
        groups.SelectedIndex = 0;
    }

    /// <summary>النصوص المخصّصة في اللوحة (تُحفظ مع اللوحة).</summary>
    public IReadOnlyDictionary<string, string> Drawing => drawing;

    /// <summary>النصوص عامة اللوحات (تُحفظ في إعدادات المستخدم).</summary>
    public IReadOnlyDictionary<string, string> User => user;

    /// <summary>المفتاح المختار الآن، أو null إن لم يُختر مفتاح.</summary>
    public string? SelectedKey => selectedKey;

    /// <summary>توجيه الحفظ: false يحفظ في اللوحة (افتراضي)، true يحفظ لكل اللوحات.</summary>
    public bool UserScope
    {
        get => userScope.IsChecked == true;
        // Both radio buttons share GroupName, so checking one clears the other.
        set { (value ? userScope : drawingScope).IsChecked = true; }
    }

    /// <summary>النصّ المعروض في المحرّر حالاً.</summary>
    public string Text { get => body.Text ?? string.Empty; set => body.Text = value; }

    /// <summary>سبب تعذّر اعتماد النصّ الأخير إن تعذّر، أو null إن اعتُمد أو لم يُجرَّب بعد.</summary>
    public string? Error => problem.IsVisible ? problem.Text : null;

    /// <summary>يختار مفتاحاً: يضبط مجموعته وقائمته والمحرّر والمتغيّرات والوسم. يتجاهل مفتاحاً غير معروف.</summary>
    public void Select(string key)
    {
        // Re-selecting the current key returns early, so edits in the box are not overwritten by
        // the stored text when the list or group raises its selection event again.
        if (!DocTemplates.Exists(key) || key == selectedKey) return;
        selectedKey = key;
        var group = DocTemplates.GroupOf(key);
        // Setting the group first triggers FillKeys, which rebuilds the list. The key item is
        // looked up afterwards so it refers to the new items.
        if (!Equals(groups.SelectedItem, group)) groups.SelectedItem = group;
        keys.SelectedItem = keys.Items.OfType<ListBoxItem>().FirstOrDefault(i => Equals(i.Tag, key));
        body.Text = TextOf(key);
        problem.IsVisible = false;
        var used = DocTemplates.VariablesOf(key);
        variables.Text = used.Count == 0 ? "هذا المستند ثابت: لا يقبل تخصيصه نصاً." : "ما تبنيه الآلة من الأرقام: " + string.Join("، ", used.Select(v => $"⌜{v}⌝"));
        Refresh();
    }

    /// <summary>
    /// يعتمد النصّ الظاهر للمفتاح المختار على نطاق الحفظ المختار، ويزيل التخصيص
    /// عند مطابقة النصّ للافتراضي ما لم يكن مخصّصاً لكل اللوحات.
    /// يرفض نداءات ⌜متغيّر⌝ المجهولة. يُرجع false عند رفض.
    /// </summary>
    public bool Apply(bool onlyIfChanged = false)
    {
        // With no key chosen there is nothing to validate, so Apply reports success and Save still
        // closes.
        if (selectedKey is not { } key) return true;
        // The text is normalized before it is compared and stored, so texts differing only in the
        // parts Normalize changes count as the same text.
        var fresh = DocEditing.Normalize(Text);
        // Save passes onlyIfChanged, so an unedited text is neither rechecked nor stored. This
        // keeps an inherited user or default text from being copied into the drawing.
        if (onlyIfChanged && fresh == TextOf(key)) return true;

        // Unknown placeholders block the save and leave both dictionaries untouched. The message
        // stays visible until a later apply passes, a reset, or another key is chosen.
        var unknown = DocTemplates.Unknown(key, fresh);
        if (unknown.Count > 0)
        {
            problem.Text = "متغيّرات غير معروفة لهذا المستند: " + string.Join("، ", unknown) + ". راجع قائمة المتغيّرات المُجازة ثم أعد المحاولة.";
            problem.IsVisible = true;
            return false;
        }
        problem.IsVisible = false;

        var routed = UserScope ? user : drawing;
        // When the text equals the default, the override is dropped instead of stored. At drawing
        // scope this happens only if no all-drawings text exists, because removing the drawing
        // entry would then expose the user text rather than the default.
        if (fresh == DocFactory.Texts[key] && (UserScope || !user.ContainsKey(key))) routed.Remove(key);
        else routed[key] = fresh;
        Refresh();
        return true;
    }

    /// <summary>يُعيد المفتاح المختار إلى نصّه الافتراضي على نطاق الحفظ المختار.</summary>
    public void Reset()
    {
        if (selectedKey is not { } key) return;
        (UserScope ? user : drawing).Remove(key);
        body.Text = TextOf(key);
        problem.IsVisible = false;
        Refresh();
    }

    /// <summary>النصّ المعروض للمفتاح: تخصيص اللوحة أولاً، ثم تخصيص كل اللوحات، ثم النصّ الافتراضي.</summary>
    string TextOf(string key) => drawing.TryGetValue(key, out var value) ? value : user.TryGetValue(key, out value) ? value : DocFactory.Texts[key];

    /// <summary>
    /// يوسّم المفتاح المختار والبنود الظاهرة بمصدر نصّها: تخصيص اللوحة يسبق تخصيص كل اللوحات.
    /// </summary>
    void Refresh()
    {
        if (selectedKey is not { } key) return;
        // Drawing customisation is shown ahead of all-drawings customisation, matching the lookup
        // order in TextOf.
        var facts = new List<string> { DocTemplates.LabelOf(key) + "." };
        if (drawing.ContainsKey(key)) facts.Add("مخصّص في اللوحة.");
        else if (user.ContainsKey(key)) facts.Add("مخصّص لكل اللوحات.");
        else facts.Add("عنصر نيابة.");
        what.Text = string.Join(" ", facts);
        // تقوية بنود المفاتيح المعدّلة دون تشويش القائمة
        foreach (var item in keys.Items.OfType<ListBoxItem>())
            if (item.Tag is string item_key) item.FontWeight = drawing.ContainsKey(item_key) || user.ContainsKey(item_key)
                ? Avalonia.Media.FontWeight.SemiBold : Avalonia.Media.FontWeight.Normal;
    }

    private void FillKeys()
    {
        if (groups.SelectedItem is not string group) return;
        keys.Items.Clear();
        foreach (var key in DocTemplates.Keys.Where(key => DocTemplates.GroupOf(key) == group))
            keys.Items.Add(new ListBoxItem { Content = DocTemplates.LabelOf(key), Tag = key, Name = "key-" + key.Replace('.', '_') });
        // FillKeys keeps the current key when it belongs to the shown group. Otherwise it clears
        // selectedKey before calling Select, so Select's early return for the same key cannot skip
        // the first item.
        if (selectedKey is null || DocTemplates.GroupOf(selectedKey) != group)
        {
            selectedKey = null;
            if (keys.Items.OfType<ListBoxItem>().FirstOrDefault() is { Tag: string first }) Select(first);
        }
        else Refresh();
    }
}
