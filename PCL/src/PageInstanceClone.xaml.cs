/*
 * Provides the page for cloning or migrating a Minecraft instance, with all of its logic handed to
 * a generic controller. The constructor adds a hint to the name box, then gives the controller two
 * sets of options: accessors for the page's controls and check boxes, and delegates for the
 * current instance, naming, busy state and the start and migrate operations. Page load and unload,
 * name edits and button clicks each forward to one controller method.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using PCLCS;
using static PCL.ModMinecraft;

namespace PCL;

public partial class PageInstanceClone : GlassWorkspacePage, IRefreshable
{
    private readonly InstanceClonePageController<McInstance, InstanceCloneOptions> Controller;
    private McInstance? Owner { get => Controller.Owner; set => Controller.Owner = value; }
    /// <summary>
    /// Name rules that the controller clears and refills through ClearValidationRules and
    /// AddFolderRule, and that ValidateNativeName then checks.
    /// </summary>
    private readonly List<Validate> nameRules = [];
    /// <summary>
    /// Holds the Refresh delegate that BindChanged subscribes to and unsubscribes from the cloner's
    /// Changed event.
    /// </summary>
    private readonly InstanceClonerUi.ChangedEventHandler ChangedHandler;

    public PageInstanceClone()
    {
        ChangedHandler = Refresh;
        InitializeComponent();
        AttachScroll(PanBack, true);
        var placeholder = Theme.Note("输入新的版本名称", 13);
        placeholder.VerticalAlignment = VerticalAlignment.Center;
        // Hit testing is off so clicks on the hint pass through to the text box beneath it.
        placeholder.IsHitTestVisible = false;
        placeholder.Margin = new Thickness(12, 0, 12, 0);
        GlassPageResources.BindTextPlaceholder(TextName, placeholder);
        NameEditor.Children.Add(placeholder);
        Controller = new InstanceClonePageController<McInstance, InstanceCloneOptions>(new()
        {
            NameControl = TextName,
            CloneButton = BtnClone,
            MigrateButton = BtnMigrate,
            OriginCard = CardOrigin,
            Source = LabSource,
            Origin = LabOrigin,
            Validation = LabValidation,
            NameText = () => TextName.Text,
            SetNameText = Value => TextName.Text = Value,
            ClearValidationRules = nameRules.Clear,
            AddFolderRule = Folder => nameRules.Add(new ValidateFolderName(Folder)),
            ValidateNativeName = Value => ModValidate.Validate(Value, nameRules),
            CopySaves = () => CheckSaves.IsChecked is true,
            CopyScreenshots = () => CheckScreenshots.IsChecked is true,
            CopyServers = () => CheckServers.IsChecked is true,
            ScrollHome = PanBack.ScrollToTop
        }, new()
        {
            CurrentInstance = () => LauncherInstanceContext.Instance!,
            Name = Instance => Instance.Name,
            VersionPath = Instance => Instance.PathVersion,
            SourceVersionFolder = InstanceCloner.SourceVersionFolder,
            SafeName = InstanceResourceStore.SafeName,
            IsBusy = () => InstanceClonerUi.IsBusy,
            BindChanged = BindChanged,
            CreateOptions = () => new(),
            Start = InstanceClonerUi.Start,
            Migrate = InstanceClonerUi.Migrate
        });
        Loaded += (_, _) => PageLoaded();
        Unloaded += (_, _) => PageUnloaded();
        TextName.TextChanged += (_, _) => NameChanged();
        BtnClone.Click += (_, _) => CloneVersion();
        BtnMigrate.Click += (_, _) => MigrateVersion();
    }

    /// <summary>
    /// True subscribes the page's refresh handler to the cloner's Changed event, and false removes
    /// it.
    /// </summary>
    private void BindChanged(bool Attach)
    {
        if (Attach) InstanceClonerUi.Changed += ChangedHandler;
        else InstanceClonerUi.Changed -= ChangedHandler;
    }

    private void PageLoaded()
    {
        Controller.PageLoaded();
    }

    private void PageUnloaded()
    {
        Controller.PageUnloaded();
    }

    public void Refresh()
    {
        Controller.Refresh();
    }

    private void NameChanged()
    {
        // The null-conditional call skips validation while Controller is still null.
        Controller?.ValidateName();
    }

    private void ValidateName()
    {
        Controller.ValidateName();
    }

    private void CloneVersion()
    {
        Controller.CloneVersion();
    }

    private void MigrateVersion()
    {
        Controller.MigrateVersion();
    }

    private void UpdateTaskState()
    {
        Controller.UpdateTaskState();
    }
}
