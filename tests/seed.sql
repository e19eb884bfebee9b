TRUNCATE GROUP_ROLES, RESOURCES, POLICIES;
INSERT INTO GROUP_ROLES VALUES ('readers', 'Reader'), ('writers', 'Writer'), ('admins', 'SuperUsers');
INSERT INTO RESOURCES VALUES ('app', 'known');
INSERT INTO POLICIES VALUES ('Default', 'doc', 'Reader', 'read', NULL), ('Default', 'doc', 'Writer', 'write', NULL),
  ('app', 'locked', 'Reader', 'read', 1);
