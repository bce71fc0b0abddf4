INSERT INTO SMSLog (TemplateID, Receivers, ExceptionEmployees, Status, Message, ShiftID, StatusMessage, NextTriggeringTime, LoggedTime)
VALUES (@TemplateID, @Receivers, @ExceptionEmployees, @Status, @Message, @ShiftID, @StatusMessage, @NextTriggeringTime,
    datetime('now', 'localtime'));
