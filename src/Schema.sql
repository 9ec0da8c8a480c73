-- The log table and the stored procedure that "CalleZa run" calls once per site, under the name
-- given in the configuration's sqlprocedure, when its connectionstring is not empty.
CREATE TABLE SiteTestLog (
    id INT IDENTITY(1,1) PRIMARY KEY,
    customer VARCHAR(255) NOT NULL,
    testResult INT NOT NULL,
    testTime DATETIME NOT NULL,
    errorMessage VARCHAR(MAX) NOT NULL,
    testRunTime DATETIME NOT NULL
);
GO

CREATE PROCEDURE LogSiteTest
    @customer VARCHAR(255),
    @testResult INT,
    @testTime DATETIME,
    @errorMessage VARCHAR(MAX),
    @testRunTime DATETIME
AS
    INSERT INTO SiteTestLog (customer, testResult, testTime, errorMessage, testRunTime)
    VALUES (@customer, @testResult, @testTime, @errorMessage, @testRunTime);
GO
