-- Stand-in for the deploy folder's seed/05-auth-gateway.sql: the gateway's account (authid 2) and role in a contour's auth database
INSERT INTO auths (id, login) VALUES (2, 'gateway@platform') ON CONFLICT (id) DO NOTHING;
INSERT INTO roles (name) VALUES ('platform-gateway') ON CONFLICT (name) DO NOTHING;
