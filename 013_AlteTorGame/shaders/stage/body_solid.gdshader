// Placeholder until the stage art lands: declares the uniforms the stage sets (StageWorld) and draws nothing.
shader_type spatial;
render_mode unshaded, cull_disabled, depth_draw_never, shadows_disabled;

uniform vec3 center;
uniform float radius;
uniform float bound_radius;
uniform mat3 body_basis;
uniform vec3 sun_dir;
uniform float sun_intensity;
uniform vec4 sun_color : source_color;
uniform float cam_alt;
uniform float cloud_phase;
uniform vec4 planetshine;
uniform vec3 seed;
uniform vec4 col0 : source_color;
uniform vec4 col1 : source_color;
uniform vec4 col2 : source_color;
uniform vec4 col3 : source_color;
uniform sampler3D noise_vol;
uniform int kind;
uniform float cloud_cover;
uniform float crater_amount;
uniform float cap_start;
uniform float sea_level;
uniform float has_atmo;
uniform float h_r;
uniform float h_m;
uniform float beta_m;

void fragment() {
	discard;
}
