-- The table the plug-in reads and writes (Config.XPTables); load it into Config.XPDataBase.
CREATE TABLE IF NOT EXISTS serverexp (
    UserID VARCHAR(64) NOT NULL PRIMARY KEY,
    NickName VARCHAR(64) NOT NULL,
    LVL INT NOT NULL DEFAULT 0,
    XP INT NOT NULL DEFAULT 0
) DEFAULT CHARSET=utf8mb4;
