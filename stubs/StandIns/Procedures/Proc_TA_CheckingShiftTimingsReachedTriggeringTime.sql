-- 1 when the time now has reached today's shift start plus the template's delay and the SMS log
-- holds no row for the template and shift whose next triggering time is still ahead; else 0.
SELECT CASE WHEN datetime('now', 'localtime') >= datetime(date('now', 'localtime') || ' ' || s.StartTime, '+' || t.TriggerAfterMinutes || ' minutes')
        AND NOT EXISTS (SELECT 1 FROM SMSLog l WHERE l.TemplateID = t.ID AND l.ShiftID = s.Shift_Id
            AND l.NextTriggeringTime > datetime('now', 'localtime'))
    THEN 1 ELSE 0 END AS IsTrigger
FROM SMSTemplate t, Shift s
WHERE t.TemplateName = @TemplateName AND s.Shift_Id = @ShiftID;
