-- 打卡紀錄：ClockDate 為 yyyyMMdd，ClockTime 為 HHmm
CREATE TABLE HumClockRec
(
    PersonID nvarchar(20) NOT NULL,
    ClockDate int NOT NULL,
    ClockTime int NOT NULL,
    SourceText nvarchar(100)
);
