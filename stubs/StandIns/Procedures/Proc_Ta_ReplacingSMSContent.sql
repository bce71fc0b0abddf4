-- The suffix appended to every gateway URL.
SELECT whiteList FROM SMSSettings;
