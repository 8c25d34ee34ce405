namespace AccessTrackControlManager.AccessCore
{
    /// <summary>Attendance states reported by outside (Techno) terminals.</summary>
    public enum OutsideDeviceAttendanceCode
    {
        entry = 0,
        exit = 1
    }
}
