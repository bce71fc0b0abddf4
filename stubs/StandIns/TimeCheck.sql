-- Stand-in for the attendance database (TimeCheckV2.5): the tables that Procedures/*.sql read and
-- write, in SQLite, and a small sample data set. Applied when the database file is new.
CREATE TABLE SMSGatewayConfiguration (ServiceUrl TEXT, DestinationKey TEXT, MessageKey TEXT);
CREATE TABLE SMSSettings (Continue_AbsentDays INTEGER, whiteList TEXT);
CREATE TABLE SMSTemplate (ID INTEGER PRIMARY KEY, TemplateName TEXT, Message TEXT, UserGroupID INTEGER,
    TriggerAfterMinutes INTEGER, IsActive INTEGER);
CREATE TABLE Shift (Shift_Id INTEGER PRIMARY KEY, ShiftName TEXT, StartTime TEXT);
-- The recipients of a template are the employees of its user group.
CREATE TABLE Employee (SwipeCardNo TEXT PRIMARY KEY, Name TEXT, Mobile_Number TEXT, Shift_Id INTEGER,
    UserGroupID INTEGER);
CREATE TABLE Attendance (SwipeCardNo TEXT, AttendanceDate TEXT);
CREATE TABLE SMSLog (ID INTEGER PRIMARY KEY, TemplateID INTEGER, Receivers TEXT, ExceptionEmployees TEXT,
    Status INTEGER, Message TEXT, ShiftID INTEGER, StatusMessage TEXT, NextTriggeringTime TEXT, LoggedTime TEXT);

INSERT INTO SMSGatewayConfiguration VALUES ('http://127.0.0.1:8085/send?to=MobileNo&text=SMSText', 'MobileNo', 'SMSText');
INSERT INTO SMSSettings VALUES (3, '&sender=TCHECK');
INSERT INTO SMSTemplate VALUES (1, 'Absent Alert',
    'Dear {User Name}, staff of your group are absent on {Date} (continuous absence is reported after {Count} days).', 1, 0, 1);
INSERT INTO Shift VALUES (1, 'General', '00:00');
INSERT INTO Employee VALUES ('1001', 'Ravi Kumar', '9876500001', 1, 1), ('1002', 'Anita Rao', '9876500002', 1, 1),
    ('1003', 'Suresh Iyer', NULL, 1, 1), ('2001', 'Meena Das', '9876500004', 1, 2), ('2002', 'John Paul', '9876500005', 1, 2);
INSERT INTO Attendance VALUES ('1001', date('now', 'localtime')), ('2001', date('now', 'localtime'));
