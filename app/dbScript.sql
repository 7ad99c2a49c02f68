CREATE TABLE Employees (
    EmployeeID int NOT NULL PRIMARY KEY,
    EmployeeName nvarchar(100) NOT NULL
)
GO
CREATE TABLE Attendance (
    AttendanceID int NOT NULL PRIMARY KEY,
    EmployeeID int NOT NULL REFERENCES Employees (EmployeeID),
    CheckIn datetime NOT NULL,
    CheckOut datetime NULL
)
GO
