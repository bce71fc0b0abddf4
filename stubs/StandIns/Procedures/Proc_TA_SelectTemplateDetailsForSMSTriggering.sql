-- The gateway settings, then the active templates with the global Continue_AbsentDays setting.
SELECT ServiceUrl, DestinationKey, MessageKey FROM SMSGatewayConfiguration;
SELECT ID, TemplateName, (SELECT Continue_AbsentDays FROM SMSSettings) AS Continue_AbsentDays
FROM SMSTemplate WHERE IsActive = 1 ORDER BY ID;
