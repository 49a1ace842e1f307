/*
 * Shows a preview of the message put together in MainWindow and sends it as a conversation through
 * the UVACanvasAccess Api. The constructor starts PrintOut, which reads MainWindow's static
 * selections, subject, body, recipient lists and upload id, and fills the text blocks. PrintOut
 * also stores the chosen recipient ids in recipientIds. The ActuallySend click handler later
 * passes those ids, with the subject, body and optional attachment, to CreateConversation.
 * PrintOut is async void, so recipientIds stays empty until its awaited MainWindow.ChangeMeAfter
 * call returns. Sections, Courses, SendTo and PairSendTo are plain rows held in MainWindow's
 * lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using UVACanvasAccess.ApiParts;

namespace sendObservers
{
    /// <summary>
    /// The preview shows the SectionName of the row whose SectionId equals the last selected
    /// section.
    /// </summary>
    public class Sections
    {
        public UInt64 SectionId { get; set; }
        public string SectionName { get; set; }
        public UInt64 CourseId { get; set; }
    }
    
    /// <summary>
    /// PrintOut matches CourseId against the last selected course to show CourseName.
    /// </summary>
    public class Courses
    {
        public UInt64 CourseId { get; set; }
        public string CourseName { get; set; }
    }

    public class SendTo
    {
        public UInt64 Id { get; set; }
        public string Name { get; set; }
        public UInt64? SectionId { get; set; }
    }

    /// <summary>
    /// Id is the recipient that is messaged, while Name and AssUId only appear in the preview line.
    /// </summary>
    public class PairSendTo
    {
        public UInt64 Id { get; set; }
        public string Name { get; set; }
        public UInt64? SectionId { get; set; }
        // Assigned U-number for the STUDENT not for the parent
        public UInt64? AssUId { get; set; }
    }

    /// <summary>
    /// Interaction logic for SubWindow.xaml
    /// </summary>
    public partial class SubWindow : Window
    {
        /// <summary>
        /// Field initializers run before the constructor, so MainWindow.token and the baseUrl
        /// setting must be ready before a SubWindow is created.
        /// </summary>
        public Api api = new Api(MainWindow.token, App.AppConfig_GetKeyValue("baseUrl"));

        // The ids of the recipients that PrintOut lists, which ActuallySend sends to.
        private List<ulong> recipientIds = new List<ulong>();

        public SubWindow()
        {
            InitializeComponent();
            this.DataContext = this;
            // The constructor returns before PrintOut finishes, because PrintOut is async void.
            PrintOut();
        }
        
        private async void PrintOut()
        {
             try
            {
                var message = MainWindow.SelectedCourse?.Last();
            }
            catch (Exception e)
            {
                ThisBody.Text = "ERROR: " + e.Message;
                ThisBody.Foreground = Brushes.Red;
                return;
            }
            // If several courses match, the loop keeps the last name; if none match, the course
            // text is set to null.
            IEnumerable<Courses> coursesEnumerable = MainWindow.EnrollmentAndCourses.Where(x => x.CourseId == Convert.ToUInt64(MainWindow.SelectedCourse?.Last()));
            string thisCourseText = null;
            foreach (Courses x in coursesEnumerable)
            {
                thisCourseText = x.CourseName;
            }

            ThisCourse.Text = thisCourseText;

            // When no section is selected, ThisSection keeps whatever text the XAML gave it.
            if (MainWindow.SelectedSection.Count >= 1)
            {
                IEnumerable<Sections> sectionsEnumerable = MainWindow.Filtered.Where(x => x.SectionId == Convert.ToUInt64(MainWindow.SelectedSection?.Last()));
                string thisSectionText = null;
                foreach (Sections x in sectionsEnumerable)
                {
                    thisSectionText = x.SectionName;
                }

                ThisSection.Text = thisSectionText;
            }
            
            ThisSubject.Text = MainWindow.SubjectText;
            ThisBody.Text = MainWindow.BodyText;
            
            // This seems to be needed for the Observer/Student pairs to fill in.

            await MainWindow.ChangeMeAfter(false, 1);

            //Who this email will be sent to
            if (MainWindow.SelectedStudents.Count >= 1)
            {
                // Student selections come first: the pairs are listed as parent name and student
                // number, e.g. "Jo - 12345", and their Ids become the recipients.
                ThisInclude.Text = "Name of parent - Student ID " + "\r\n";
                recipientIds = MainWindow.PairSendTos.Select(pair => pair.Id).ToList();
                foreach (PairSendTo pair in MainWindow.PairSendTos)
                {
                    ThisInclude.Text += string.Format("{0} - {1} \r\n", pair.Name, pair.AssUId);
                }
            }
            else
            {
                // The section list is used only when it holds more than one user. With exactly
                // one, the SendTos branch below runs instead, because its guard negates this test.
                // If neither list qualifies, recipientIds is left as it was.
                if (MainWindow.SendToSections.Count > 1)
                {
                    ThisInclude.Text = "Sending to |" + MainWindow.SendToSections.Count + "| people \r\n";
                    recipientIds = MainWindow.SendToSections.Select(user => user.Id).ToList();
                    foreach (var SingleUser in MainWindow.SendToSections)
                    {
                        ThisInclude.Text += " ID:" + SingleUser.Id + ", Name:" + SingleUser.Name;
                    }
                }
                if (MainWindow.SendTos.Count >= 1 && !(MainWindow.SendToSections.Count > 1 ))
                {
                    ThisInclude.Text = "Sending to |" + MainWindow.SendTos.Count + "| people \r\n";
                    recipientIds = MainWindow.SendTos.Select(user => user.Id).ToList();
                    foreach (var SingleUser in MainWindow.SendTos)
                    {
                        ThisInclude.Text += "This " + SingleUser.Name;
                    }
                }
            }
                
            // What file is being sent (upload ID) 
            if (MainWindow.FileUploadId != 0)
            {
                FileUploadId.Text = MainWindow.FileUploadId.ToString();
            }
            else
            {
                FileUploadId.Text = "None";
            }
        }
        
        private async void ActuallySend(object sender, RoutedEventArgs e)
        {
            try
            {
                // The attachment array holds the one upload id, or is empty when the id is zero.
                // Recipients come from PrintOut's list and are not read again here.
                await api.CreateConversation(recipientIds, MainWindow.SubjectText, MainWindow.BodyText,
                    MainWindow.FileUploadId != 0 ? new[] {MainWindow.FileUploadId} : new ulong[0]);
                // The button text changes only on success. A failure replaces the previewed body
                // with the error in red.
                SendButton.Content = "Message sent";
            }
            catch (Exception err)
            {
                ThisBody.Text = "ERROR: " + err.Message;
                ThisBody.Foreground = Brushes.Red;
            }
        }
    }
}
