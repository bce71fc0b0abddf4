SELECT Shift_Id, ShiftName, StartTime FROM Shift ORDER BY Shift_Id;
