// Stands in for the UVACanvasAccess library: the Canvas structures that sendObservers reads, with
// only the properties it reads. JSON names are the snake_case forms of these names.

namespace UVACanvasAccess.Structures.Users
{
    public class User
    {
        public ulong Id { get; set; }
        public string ShortName { get; set; }
    }
}

namespace UVACanvasAccess.Structures.Courses
{
    public class Course
    {
        public string Name { get; set; }
    }
}

namespace UVACanvasAccess.Structures.Sections
{
    public class Section
    {
        public ulong Id { get; set; }
        public string Name { get; set; }
    }
}

namespace UVACanvasAccess.Structures.Files
{
    public class CanvasFile
    {
        public ulong Id { get; set; }
    }
}

namespace UVACanvasAccess.Structures.Enrollments
{
    public class Enrollment
    {
        public ulong CourseId { get; set; }
        public ulong CourseSectionId { get; set; }
        public ulong UserId { get; set; }
        // The student an observer's enrollment observes; null for other enrollments.
        public ulong? AssociatedUserId { get; set; }
        public string SisUserId { get; set; }
        public Users.User User { get; set; }
    }
}
