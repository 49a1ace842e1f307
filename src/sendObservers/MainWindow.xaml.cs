/*
 * Loads the current user's active teacher courses and their sections at startup, then lets a
 * course and optionally one section be chosen. A WhoItBe option fills the recipient lists:
 * observers only, observers plus students, or students to pick, with their observers kept for
 * pairing. Subject, body, the chosen ids and the id of an uploaded file are all held in public
 * static fields, and course and section ids are read with Last() from lists that only the
 * selection handlers fill. A course must be chosen before any recipient option works. Almost every
 * input change calls CloseAllWindows, so windows opened from here close when their inputs change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using UVACanvasAccess.ApiParts;
using UVACanvasAccess.Structures.Courses;
using UVACanvasAccess.Structures.Enrollments;

namespace sendObservers;

public partial class MainWindow
{
    /// <summary>
    /// Every section of every loaded course, tagged with its CourseId; this is the full set the
    /// course filter draws from.
    /// </summary>
    public ObservableCollection<Sections>
        Sections = new();

    /// <summary>
    /// Students offered for picking in StudentList, filled only by the third WhoItBe option.
    /// </summary>
    public ObservableCollection<SendTo>
        StudentChoose = new();

    /// <summary>
    /// Static, so every MainWindow instance shares it; LoadCourses appends one entry per active
    /// teacher enrollment.
    /// </summary>
    public static ObservableCollection<Courses>
        EnrollmentAndCourses = new();

    /// <summary>
    /// Copies of the Sections entries whose CourseId matches the chosen course, rebuilt on each
    /// course choice.
    /// </summary>
    public static ObservableCollection<Sections>
        Filtered = new();

    /// <summary>
    /// Each window instance builds its own Api from the static token and the configured address.
    /// </summary>
    public Api
        api = new(token, App.AppConfig_GetKeyValue("baseUrl"));

    /// <summary>
    /// Holds at most one section id after a section choice; empty means no section, and the
    /// handlers then work on the whole course.
    /// </summary>
    public static List<ulong>
        SelectedSection = new();

    /// <summary>
    /// Grows by one id string per course choice and is never cleared here, so readers take Last();
    /// it is empty until a course is picked.
    /// </summary>
    public static List<string>
        SelectedCourse = new();

    public static string
        SubjectText = string.Empty, BodyText = string.Empty;

    /// <summary>
    /// SendTos gets course-wide recipients; SendToSections gets the subset whose SectionId equals
    /// the chosen section.
    /// </summary>
    public static List<SendTo>
        SendTos = new(),
        SendToSections = new();

    public static List<ulong>
        SelectedStudents = new();

    /// <summary>
    /// observerWIds holds the filtered observer enrollments with AssUId set from each one's
    /// associated user; PairSendTos holds those matching the selected students.
    /// </summary>
    public static List<PairSendTo>
        observerWIds = new(),
        PairSendTos = new();

    /// <summary>
    /// Id of the last successful upload; a failed upload leaves the earlier value in place.
    /// </summary>
    public static ulong FileUploadId;

    public static string
        token = App.AppConfig_GetKeyValue("token");

    public MainWindow()
    {
        InitializeComponent();

        try
        {
            // LoadCourses is async void, so it returns at its first await and reports its own
            // errors; this catch only sees failures raised before that.
            LoadCourses();
        }
        catch (Exception err)
        {
            ErrorHandle.Content = $"{err} -Error";
        }
        DataContext = this;
    }

    #region LoadingCourses
    private async void LoadCourses()
    {
        try
        {
            // The first GetUser call acts as a check: if it throws, its message is shown and
            // nothing loads.
            await api.GetUser();
        }
        catch (Exception e)
        {
            ErrorHandle.Content = e.Message;
            return;
        }
        try
        {
            var self = await api.GetUser();
            var enrollments = api.StreamUserEnrollments(
                self.Id,
                new[] {Api.CourseEnrollmentRoleTypes.TeacherEnrollment},
                new[] {Api.CourseEnrollmentState.Active});

            if (enrollments is not null)
            {
                // For each enrollment, the course and its section pages are fetched one after
                // another, so load time grows with the number of courses.
                await foreach (var enrollment in enrollments)
                {
                    var courseId = enrollment.CourseId;
                    var course = await api.GetCourse(courseId);
                    var courseSections = api.StreamCourseSections(courseId);
                    await foreach (var section in courseSections)
                    {
                        Sections.Add(new Sections {SectionId = section.Id, SectionName = section.Name, CourseId = courseId});
                    }
                    EnrollmentAndCourses.Add(new Courses {CourseId = courseId, CourseName = course.Name});
                }
            }
            // Bound only after the whole loop finishes, so the lists fill all at once.
            CourseListName.ItemsSource = EnrollmentAndCourses;
            SectionListNames.ItemsSource = Sections;
        }
        catch (Exception e)
        {
            ErrorHandle.Content = e.Message;
        }
    }
    #endregion

    #region SectionListNames_OnSelectionChanged
    private void SectionListNames_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // A new section choice drops earlier student and recipient picks and closes other windows,
        // since those were built for the old section.
        SelectedSection.Clear();
        CloseAllWindows();
        SelectedStudents.Clear();
        StudentChoose.Clear(); 
        SendTos.Clear();
        var selectedItem = SectionListNames.SelectedItem;
        // A null item, such as after the list's source is replaced, leaves SelectedSection empty,
        // which means the whole course.
        if (selectedItem == null) return;
        // SectionId is read by reflection; a missing property gives null, which Convert.ToUInt64
        // turns into 0.
        SelectedSection.Add(Convert.ToUInt64(selectedItem.GetType().GetProperty("SectionId")?.GetValue(selectedItem
                                                 , null)));
    }
    #endregion

    #region CourseListName_OnSelectionChanged

    private void CourseListName_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        SelectedSection.Clear();
        CloseAllWindows();
        SelectedStudents.Clear();
        StudentChoose.Clear();
        SendTos.Clear();
        SectionListNames.DataContext = Filtered;
        Filtered.Clear();
        var selectedItem = CourseListName.SelectedItem;
        // Appended rather than replaced; later code reads SelectedCourse.Last().
        SelectedCourse.Add(selectedItem.GetType().GetProperty("CourseId")?.GetValue(selectedItem
                                  , null).ToString());
        var selectedValue = selectedItem.GetType().GetProperty("CourseId")?.GetValue(selectedItem, null);
        // Example: course 12 has sections 3 and 4 and course 15 has section 5; choosing 12 leaves
        // Filtered with 3 and 4.
        var filterByCourseId = Sections
            .Where(section => section.CourseId == Convert.ToUInt64(selectedValue));
        foreach (var section in filterByCourseId)
            Filtered.Add(new Sections {
                SectionId = section.SectionId, SectionName = section.SectionName, CourseId = section.CourseId
            });
        SectionListNames.ItemsSource = Filtered;
    }

    #endregion

    #region SendMessage
    //calls Subwindow
    private async void SendMessage(object sender, RoutedEventArgs e)
    {
        // Shows the app-starting cursor for 2 seconds before the window opens.
        await ChangeMeAfter(false, 2);
        var subWindow = new SubWindow();
        
        subWindow.Show();
    }
    #endregion

    #region WhoItBe_OnSelectionChanged

    private async void WhoItBe_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // A failed call, or a choice made before any course, shows its message instead of
        // ending the program.
        try
        {
            switch (WhoItBe.SelectedIndex)
            {
                case 0:
                    await AllParents();
                    break;
                case 1:
                    await ParentStudent();
                    break;
                case 2:
                    await ChooseYourPokeMom();
                    break;
                default:
                    // Any other index, including -1 when nothing is selected, is thrown and then
                    // shown in ErrorHandle by the catch below.
                    throw new ArgumentException("invalid selection", nameof(sender));
            }
        }
        catch (Exception err)
        {
            ErrorHandle.Content = err.Message;
        }
    }

    /// <summary>
    /// Opening the dropdown clears the earlier recipient lists and closes other windows before a
    /// new option is picked.
    /// </summary>
    private void WhoItBe_OnDropDownOpened(object sender, EventArgs e)
    {
        StudentChoose.Clear();
        SendTos.Clear();
        SendToSections.Clear();
        CloseAllWindows();
    }

    #endregion

    #region Requests
    
    private async Task ChooseYourPokeMom()
    {
        StudentChoose.Clear();
        SendTos.Clear();
        SendToSections.Clear();
        observerWIds.Clear();
        // Last() throws when no course has been chosen; the caller shows that message.
        var selectCourse =
            Convert.ToUInt64(SelectedCourse.Last());
        
        // With no section chosen, every active student of the course is listed; otherwise only the
        // students of the last chosen section.
        if (SelectedSection?.Count < 1)
        {
            var listStudents = api.StreamCourseEnrollments(selectCourse, new[]
            {
                Api.CourseEnrollmentRoleTypes.StudentEnrollment
            }, new[] {Api.CourseEnrollmentState.Active});
            await listStudents.ForEachAsync(j => StudentChoose.Add(new SendTo {Id = j.User.Id, Name = j.User.ShortName, SectionId = j.CourseSectionId}));
            StudentList.ItemsSource = StudentChoose;
        }
        else
        {
            if (SelectedSection != null)
            {
                var listStudents = api.StreamSectionEnrollments( 
                    SelectedSection.Last(),
                    new[] {Api.CourseEnrollmentRoleTypes.StudentEnrollment},
                    new[] {Api.CourseEnrollmentState.Active});
                await listStudents.ForEachAsync(j => StudentChoose.Add(new SendTo {Id = j.User.Id, Name = j.User.ShortName, SectionId = j.CourseSectionId}));
            }
            StudentList.ItemsSource = StudentChoose;
        }
        
        // Observers are fetched after the students; AssUId keeps each observer's associated user
        // so StudentList_OnSelectionChanged can pair them.
        var maPa = ListObservers(selectCourse);
        await maPa.ForEachAsync(k => observerWIds.Add(new PairSendTo {Id = k.UserId, Name = k.User.ShortName, SectionId = k.CourseSectionId,
                AssUId = k.AssociatedUserId}));
    }

    private async Task ParentStudent()
    {
        SendTos.Clear();
        SendToSections.Clear();
        var selectCourse =
            Convert.ToUInt64(SelectedCourse.Last());
        // Both streams are course-wide; section filtering happens afterwards in memory.
        var listObservers = api.StreamCourseEnrollments(selectCourse, new[]
        {
            Api.CourseEnrollmentRoleTypes.ObserverEnrollment
        }, new[] {Api.CourseEnrollmentState.Active}, Api.CourseEnrollmentIncludes.Observed_users);
        var listStudents = api.StreamCourseEnrollments(selectCourse, new[]
        {
            Api.CourseEnrollmentRoleTypes.StudentEnrollment
        }, new[] {Api.CourseEnrollmentState.Active});
        // Keeps only observer enrollments whose SisUserId is null or contains "pG"
        // (case-sensitive); ListObservers applies the same filter.
        var removeTeach =  listObservers.Where(x=>
            x.SisUserId  == null || (x.SisUserId.Contains("pG")));
        // Observers are added before students because each stream is awaited in turn.
        await removeTeach.ForEachAsync(k => SendTos.Add(new SendTo {Id = k.User.Id, Name = k.User.ShortName, SectionId=k.CourseSectionId}));
        await listStudents.ForEachAsync(j => SendTos.Add(new SendTo {Id = j.User.Id, Name = j.User.ShortName, SectionId = j.CourseSectionId}));

        
        if (SelectedSection.Any()) 
        {
            // Example: SendTos entries in sections 3, 3 and 4 with section 3 chosen give two
            // SendToSections entries.
            var filterSendToSelection = SendTos.Where(n => n.SectionId == SelectedSection.Last());
            foreach (var sendTo in filterSendToSelection)
            {
                SendToSections.Add(new SendTo {Id =  sendTo.Id, Name = sendTo.Name, SectionId = sendTo.SectionId});
            }

            foreach (var sendToSection in SendToSections)
            {
                // Debug output only; it changes no state.
                System.Diagnostics.Debug.WriteLine($"{sendToSection.Id}, {sendToSection.Name}, {sendToSection.SectionId}");
            }
        }
    }

    private async Task AllParents()
    {
        SendTos.Clear();
        SendToSections.Clear();
        var selectCourse =
            Convert.ToUInt64(SelectedCourse.Last());
        var removeTeach = ListObservers(selectCourse);
        // Only observers are collected here, with no students.
        await removeTeach.ForEachAsync(k => SendTos.Add(new SendTo {Id = k.User.Id, Name = k.User.ShortName, SectionId=k.CourseSectionId}));
        if (SelectedSection.Any())
        {
            var filterSendToSelection = SendTos.Where(n => n.SectionId == SelectedSection.Last());
            foreach (var sendTo in filterSendToSelection)
            {
                SendToSections.Add(new SendTo {Id =  sendTo.Id, Name = sendTo.Name, SectionId = sendTo.SectionId});
            }
        }
    }
    /// <summary>
    /// The returned sequence is lazy: nothing is requested until a caller enumerates it, and each
    /// enumeration requests the enrollments again.
    /// </summary>
    private IAsyncEnumerable<Enrollment> ListObservers(ulong selectCourse)
    {
        var listObservers = api.StreamCourseEnrollments(selectCourse, new[]
        {
            Api.CourseEnrollmentRoleTypes.ObserverEnrollment
        }, new[] {Api.CourseEnrollmentState.Active}, Api.CourseEnrollmentIncludes.Observed_users);
        var removeTeach =  listObservers.Where(x=>
            x.SisUserId  == null || (x.SisUserId.Contains("pG")));
        return removeTeach;
    }
    #endregion

    #region StudentList_OnSelectionChanged

    private void StudentList_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {

       CloseAllWindows();
       var items = StudentList.SelectedItems;
       SelectedStudents.Clear();
       
       PairSendTos.Clear();
       
       foreach (var item in items)
        {
            // Each selected item's Id is read by reflection, keeping the selection order.
            var itemId = Convert.ToUInt64(item.GetType().GetProperty("Id")?.GetValue(item, null));
            SelectedStudents.Add(itemId);
            
        }
            
        // Example: students 5 and 7 selected and observerWIds holding AssUId 5, 5 and 9 gives
        // PairSendTos the two entries for 5; only ChooseYourPokeMom fills observerWIds.
        foreach (var idS in SelectedStudents)
        {
            var findMatch = observerWIds
                .Where(i => 
                    i.AssUId == idS);
            foreach (var finding in findMatch)
            {
                PairSendTos.Add(finding);
            }
        } 
        
    }

    #endregion

    #region Reset_Program

    private void ResetButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Starts a new process from the resource assembly's location and then ends this one, so
        // every static list starts empty again.
        System.Diagnostics.Process.Start(Application.ResourceAssembly.Location);
        Application.Current.Shutdown();
    }

    #endregion

    #region TextChanged Subject and Language

    private void Subject_OnTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Each keystroke updates the static copy and closes other windows.
        SubjectText = Subject.Text;
        CloseAllWindows();
    }

    private void BodyLanguage_OnTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        BodyText = BodyLanguage.Text;
        CloseAllWindows();
    }
    #endregion

    #region WaitING
    public static async Task ChangeMeAfter(bool makeTrue, float afterSeconds)
    {
        // The override applies to the whole application until the delay ends.
        System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.AppStarting; //Application is starting.
        await Task.Delay(TimeSpan.FromSeconds(afterSeconds));
        makeTrue = true;
        System.Windows.Input.Mouse.OverrideCursor = null;
    }
    #endregion

    #region Upload_OnDrop

    private void Upload_OnDrop(object sender, System.Windows.DragEventArgs e)
    {
        CloseAllWindows();
        // Only the first dropped path is used; a drop without file data returns with nothing
        // changed.
        var file = (string[]) e.Data.GetData(System.Windows.DataFormats.FileDrop, false);
        if (file == null) return;
        FileAttach.Content = file[0];
        try
        {
            var buffer = File.ReadAllBytes(file[0]);
            // FileUploadInfo is async void and not awaited, so upload errors are caught inside it;
            // this catch covers read failures, and the label shows the path until the upload
            // finishes.
            FileUploadInfo(buffer, file);
        }
        catch (Exception err)
        {
            FileAttach.Content = "ERROR: " + err.Message;
        }
    }

    #endregion

    #region FileUploadINFO

    private async void FileUploadInfo(byte[] fileBytes, string[] filePaths)
    {
        try
        {
            // Uploads into the user's personal files under the named folder, passing the full
            // dropped path as the name.
            var uploadedFile = await api.UploadPersonalFile(fileBytes,filePaths[0], "/conversation attachments");
            FileUploadId = uploadedFile.Id;
            FileAttach.Content = "UPLOADED";
        }
        catch (Exception err)
        {
            FileAttach.Content = "ERROR: " + err.Message;
        }
    }
    #endregion
    #region MenuItem_OnClick

    private async void MenuItem_OnClick(object sender, RoutedEventArgs e)
    {
        await ChangeMeAfter(false, 2);
        // Closes every window except index 0, before the token window joins them.
        CloseAllWindows();
        var tokenWindow = new TokenWindow();
        tokenWindow.Show();
    }
    
    #endregion
    #region closeallsubwindows

    /// <summary>
    /// The loop runs backwards from the last window down to index 1, so each close leaves the
    /// indexes still to visit unchanged; index 0 is never closed.
    /// </summary>
    private static void CloseAllWindows()
    {
        // If the main window is the only one left, stop
        if (Application.Current.Windows.Count <= 1)
            return;

        // Close all windows except the main window
        for (var i = Application.Current.Windows.Count - 1; 0 < i; i--)
            Application.Current.Windows[i]?.Close();
    }
    #endregion
}
