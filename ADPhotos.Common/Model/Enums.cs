namespace ADPhotos.Common.Model
{
    public enum ScheduleType { Import, Export }

    public enum TriggerType { Once, Daily, Weekly, Monthly, EveryMinutes, EveryHours }

    public enum EnvironmentType { AD, O365 }

    /// <summary>The LDAP class is the lower-case name.</summary>
    public enum ObjectClass { User, Contact }

    /// <summary>The name of the attribute that holds the photo.</summary>
    public enum PhotoProperty { thumbnailPhoto, jpegPhoto }

    public enum ActionType { Import, Export }
}
