-- The message ('NO' when nobody is absent), the absent employees and the next triggering time
-- (tomorrow's shift start plus the template's delay). Absent: for "Continuous Absent", employees of
-- any shift without attendance in the last Continue_AbsentDays days; else the shift's employees
-- without attendance today.
SELECT CASE WHEN a.Names IS NULL THEN 'NO' ELSE t.Message END AS Message, t.TemplateName,
    a.Names AS ExceptionReceivedEmployees,
    datetime(date('now', 'localtime', '+1 day') || ' ' || s.StartTime, '+' || t.TriggerAfterMinutes || ' minutes') AS next
FROM SMSTemplate t, Shift s,
    (SELECT group_concat(e.Name, ', ') AS Names FROM Employee e
     WHERE CASE WHEN @TemplateName = 'Continuous Absent'
         THEN NOT EXISTS (SELECT 1 FROM Attendance d WHERE d.SwipeCardNo = e.SwipeCardNo
             AND d.AttendanceDate > date('now', 'localtime', '-' || (SELECT Continue_AbsentDays FROM SMSSettings) || ' days'))
         ELSE e.Shift_Id = @ShiftID AND NOT EXISTS (SELECT 1 FROM Attendance d WHERE d.SwipeCardNo = e.SwipeCardNo
             AND d.AttendanceDate = date('now', 'localtime')) END) a
WHERE t.TemplateName = @TemplateName AND s.Shift_Id = @ShiftID;
-- The recipients: the employees of the template's user group.
SELECT e.Name AS Receivers, e.Mobile_Number, t.ID AS TemplateID, e.SwipeCardNo
FROM SMSTemplate t JOIN Employee e ON e.UserGroupID = t.UserGroupID
WHERE t.TemplateName = @TemplateName ORDER BY e.SwipeCardNo;
