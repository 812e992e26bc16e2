-- Email Monitor database (MSESEmailMonitor on SQL Server): the tables that the mail monitor agent
-- (EssMailAgent) inserts into, one row per received message and one per attachment.
CREATE TABLE [dbo].[Emails]
(
    [id] BIGINT IDENTITY(1, 1) NOT NULL PRIMARY KEY,
    [from_user] NVARCHAR(512) NULL,
    [to_users] NVARCHAR(MAX) NULL,
    [cc_users] NVARCHAR(MAX) NULL,
    [bcc_users] NVARCHAR(MAX) NULL,
    [subject] NVARCHAR(MAX) NULL,
    [date_received] DATETIME2 NOT NULL,
    [date_sent] DATETIME2 NOT NULL,
    [message_content] VARBINARY(MAX) NULL,
    [domain] NVARCHAR(255) NULL,
    [content_type] NVARCHAR(255) NULL,
    [ip_address] NVARCHAR(64) NULL,
    [message_id] NVARCHAR(998) NULL,
    [interpersonal] BIT NOT NULL,
    [system] BIT NOT NULL,
    [priority] TINYINT NOT NULL,
    [disposition_to] NVARCHAR(512) NULL,
    [original_size] INT NOT NULL,
    [compressed_size] INT NOT NULL,
    [attachments] INT NOT NULL,
    [attachments_size] INT NOT NULL,
    [total_size] INT NOT NULL,
    [properties] NVARCHAR(MAX) NULL,
    [server_id] SMALLINT NOT NULL,
    [encoding] NVARCHAR(64) NULL,
    [references] NVARCHAR(MAX) NULL,
    [in_reply_to] NVARCHAR(998) NULL,
    [thread_topic] NVARCHAR(MAX) NULL,
    [thread_index] UNIQUEIDENTIFIER NOT NULL,
    [route] NVARCHAR(MAX) NULL
);

CREATE TABLE [dbo].[EmailAttachments]
(
    [id] BIGINT IDENTITY(1, 1) NOT NULL PRIMARY KEY,
    [email_id] BIGINT NOT NULL REFERENCES [dbo].[Emails] ([id]) ON DELETE CASCADE,
    [content_type] NVARCHAR(255) NULL,
    [file_name] NVARCHAR(512) NULL,
    [content] VARBINARY(MAX) NOT NULL
);
